/*
 * Integration tests of the data-access classes against a live database reached through
 * SqlServerHelper: each test inserts its own rows, names tagged with a random suffix from Db.U,
 * drives a DAL class through save, query, confirm and delete, and checks the rows and stock that
 * result. Db wraps parameterised SQL, creates drugs with one inventory batch, and signs a user
 * into a hand-built HttpContext so a saving records a user. Classes that sign in null
 * HttpContext.Current in Dispose, so the static context does not leak into the next test.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using Common.SysDataBase;
using Common.SysSession;
using DAL;
using Xunit;

namespace Tests
{
    /// <summary>Data the tests write by SQL (drugs, stock, exams, categories) and the signed-in user.</summary>
    internal static class Db
    {
        public static int Exec(string sql, params object[] values) =>
            SqlServerHelper.ExecuteNonQuery(sql, CommandType.Text, values.Select((v, i) => new SqlParameter("@p" + i, v)).ToArray());

        public static object Scalar(string sql, params object[] values) =>
            SqlServerHelper.ExecuteScalar(sql, CommandType.Text, values.Select((v, i) => new SqlParameter("@p" + i, v)).ToArray());

        /// <summary>
        /// The first eight hex digits of a new Guid; tests tag names with it so their queries match
        /// only the rows they made, even when earlier runs left rows behind.
        /// </summary>
        public static string U() => Guid.NewGuid().ToString("N").Substring(0, 8);

        public static int Drug(string name, string spec, string category, int subsection, string batch, int stock, decimal price)
        {
            // The new code is one more than the largest dCode, or 1 on an empty table.
            int code = Convert.ToInt32(Scalar("select isnull(max(dCode),0)+1 from tb_Drug"));
            Exec("insert into tb_Drug(dCode,dName,dSpec,dSubsection,dCategory) values(@p0,@p1,@p2,@p3,@p4)", code, name, spec, subsection, category);
            // @p3 fills both iAmount and iUsable, so the batch starts with the whole stock on hand
            // and free, valid for a year from today.
            Exec("insert into tb_Inventory(iCode,iBatch,iValid,iAmount,iUsable,iPrice) values(@p0,@p1,@p2,@p3,@p3,@p4)",
                code, batch, DateTime.Now.Date.AddYears(1), stock, price);
            return code;
        }

        /// <summary>
        /// The column name is pasted into the SQL because a parameter cannot name a column; callers
        /// pass iAmount or iUsable, summed over all batches of the code.
        /// </summary>
        public static int Stock(int code, string column) =>
            Convert.ToInt32(Scalar("select sum(" + column + ") from tb_Inventory where iCode=@p0", code));

        public static void SignIn(string name)
        {
            // Mono's System.Web swaps in a site's configuration, which a test has not: the app's stays.
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            object appConfig = system.GetValue(null);
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            system.SetValue(null, appConfig);
            // An in-process session with a 20-minute timeout is attached before the context
            // becomes current, so the context carries a session when the user is added.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            SessionHelper.AddSessionUser(new SessionUser { Name = name });
        }

        /// <summary>A recipe line: name, spec, unit, total, real, usage, injection, batch, valid, price, type, code.</summary>
        public static string Line(params object[] cells) => string.Join("Θ", cells);

        public static Hashtable Head(string name, string category, int doses) => new Hashtable { { "wName", name }, { "wAddress", "东街" }, { "wCategory", category }, { "wDoctor", "王医生" },
                { "wAmount", doses.ToString() }, { "wMainUsage", "水煎服" } };

        /// <summary>Saves a recipe as the signed-in 王医生 (fees: material 5, registration 1) and returns its number.</summary>
        public static string Save(string category, string key, Hashtable ht, string details, string diagnosis)
        {
            // Signing in on every save makes 王医生 the user recorded as creator or updater, which
            // the recipe tests read back.
            SignIn("王医生");
            string codes = null;
            Assert.True(new WesternDAL().Save(category, key, ht, details, "5", "", "", "1", diagnosis, ref codes) > 0);
            // Save hands back codes as Θ-separated text; its second field is the recipe number
            // later calls take.
            return codes.Split('Θ')[1];
        }
    }

    public class PatientDALTests
    {
        private static Hashtable Patient(string name, string address, string sex, DateTime birth)
        {
            return new Hashtable { { "pName", name }, { "pSimple", "ZS" }, { "pAddress", address }, { "pTelephone", "123" },
                { "pAllergy", "无" }, { "pSex", sex }, { "pBirth", birth.ToString("yyyy-MM-dd") } };
        }

        [Fact]
        public void PatientIsSavedSearchedEditedAndDeleted()
        {
            PatientDAL dal = new PatientDAL();
            string u = Db.U();
            DateTime birth = DateTime.Now.Date.AddMonths(-5);
            // 200 is a new save; the second call repeats name and address with another sex and
            // gets 100, so the same name and address counts as an existing patient, while another
            // address makes a new one.
            Assert.Equal(200, dal.Submit(Patient(u, "东" + u, "1", birth), ""));
            Assert.Equal(100, dal.Submit(Patient(u, "东" + u, "0", birth), ""));
            Assert.Equal(200, dal.Submit(Patient(u, "西" + u, "0", DateTime.Now.Date.AddYears(-30)), ""));

            DataTable quick = dal.Query(u);
            Assert.Equal(2, quick.Rows.Count);
            DataRow woman = quick.Select("pAddress='东" + u + "'")[0];
            // The 东 row kept sex 1 from the first save, shown as 女; the 西 row's 0 shows as 男.
            Assert.Equal("女", woman["Sex"]);
            Assert.Equal("5-月", woman["age"]);
            Assert.Equal("男", quick.Select("pAddress='西" + u + "'")[0]["Sex"]);

            int rowCount;
            // The paged query returns one row while rowCount reports both matches.
            Assert.Single(dal.Query(u, 1, 2, out rowCount).Rows);
            Assert.Equal(2, rowCount);

            DataRow call = dal.QueryForCallPatient(u + "Θ东" + u).Rows[0];
            Assert.Equal("5-月", call["age"]);
            string id = call["pID"].ToString();
            Assert.Equal(2, dal.QueryForValidate(u));

            Hashtable edit = Patient(u, "西" + u, "1", birth);
            // Moving patient id to the 西 address the other patient holds gives 100 as a duplicate;
            // a free address then saves.
            Assert.Equal(100, dal.Submit(edit, id));
            edit["pAddress"] = "南" + u;
            Assert.Equal(200, dal.Submit(edit, id));
            Assert.Equal("南" + u, dal.GetHashtableById(id)["pAddress"]);

            Assert.Equal(1, dal.Delete(id));
            Assert.Empty(dal.QueryForPatient(id).Rows);
            Assert.Equal(200, dal.Submit(new Hashtable { { "pName", u }, { "pAddress", "北" + u } }, ""));
            // A patient saved without pBirth has an empty age.
            Assert.Equal("", dal.Query(u).Select("pAddress='北" + u + "'")[0]["age"]);
        }
    }

    public class DiagnosisDALTests : IDisposable
    {
        public void Dispose() { HttpContext.Current = null; }

        [Fact]
        public void DiagnosesAreFoundBySpellCodeAndUseFrequency()
        {
            DiagnosisDAL dal = new DiagnosisDAL();
            string u = Db.U();
            // The spell code is the upper-case initials, 感冒 giving GM.
            Assert.Equal("GM", dal.getSpellCode("感冒"));
            string cold = "感冒" + u, cough = "咳嗽" + u;
            foreach (string d in new[] { cold, cough })
                Db.Exec("insert into tb_Diagnosis(dDiagnosis,dSimpleCode,dUseFrequency) values(@p0,@p1,@p2)", d, dal.getSpellCode(d), d == cold ? 1 : 0);

            int rowCount;
            // The cough's spell code is KS followed by the upper-cased tag, so this search finds
            // it and not the cold.
            DataTable paged = dal.Query("KS" + u.ToUpper(), 10, 1, out rowCount);
            Assert.Equal(1, rowCount);
            Assert.Equal(cough, paged.Rows[0]["dDiagnosis"]);
            Assert.Empty(dal.Query("{" + u, 10, 1, out rowCount).Rows);

            // The cold leads on its frequency of 1; after two recipes saved with the cough as
            // diagnosis the cough leads, so saving raises a diagnosis's use frequency.
            Assert.Equal(cold, dal.QueryDiagnosis(u).Rows[0]["dDiagnosis"]);
            for (int i = 0; i < 2; i++)
                Db.Save("西药", "", Db.Head("人" + u, "西药", 1), "", cough);
            Assert.Equal(cough, dal.QueryDiagnosis(u).Rows[0]["dDiagnosis"]);

            string id = paged.Rows[0]["dID"].ToString();
            Assert.Equal(cough, dal.GetHashtableById(id)["dDiagnosis"]);
            Assert.Equal(1, dal.Delete(id));
            Assert.Single(dal.QueryDiagnosis(u).Rows);
        }
    }

    public class LossDALTests
    {
        [Fact]
        public void LossReportIsNumberedSavedConfirmedAndListed()
        {
            LossDAL dal = new LossDAL();
            string u = Db.U(), house = "库" + u;
            int code = Db.Drug("药" + u, "1g", "西药", 10, "B1", 100, 1.5m);
            string num = dal.GetNum();
            // A loss number is SH, today's date as yyyyMMdd and four digits.
            Assert.Matches("^SH" + DateTime.Now.ToString("yyyyMMdd") + @"\d{4}$", num);

            Hashtable ht = new Hashtable { { "lWarehouse", house }, { "lReason", "过期" }, { "lMan", "张三" } };
            // ☺ separates lines and Θ their cells, starting with drug code and batch; by the
            // checks below 12.5 is the unit price and 2.5 and 3 the amounts.
            string lines = code + "ΘB1Θ2027-01-01Θ12.5Θ15Θ2.5Θ破损☺" + code + "ΘB1Θ2027-01-01Θ12.5Θ15Θ3Θ";
            Assert.True(dal.Save("", ht, lines) > 0);
            // Save writes the number it chose into ht as lNum.
            num = (string)ht["lNum"];
            Assert.Equal(long.Parse(num.Substring(2)) + 1, long.Parse(dal.GetNum().Substring(2)));

            DataTable details = dal.QueryDetails(num);
            Assert.Equal("2.5", details.Rows[0]["llAmount"]);
            // Money is price times amount: 12.5 × 2.5 = 31.25 and 12.5 × 3 = 37.5, 68.75 in all.
            Assert.Equal(31.25m, details.Rows[0]["llMoney"]);
            Assert.Equal("3", details.Rows[1]["llAmount"]);
            Assert.Equal(37.5m, details.Rows[1]["llMoney"]);
            Assert.Equal(68.75m, dal.GetHashtableById(num)["totalMoney"]);

            int rowCount;
            Assert.Single(dal.Query(house, "", "", "", 10, 1, out rowCount).Rows);
            Assert.Single(dal.QueryForConfirm(house, "", "1", "", "", 10, 1, out rowCount).Rows);
            Assert.Equal(1, dal.Confirm(num, "李四"));
            // Confirming takes the amounts times the drug's subsection of 10: (2.5 + 3) × 10 = 55
            // off 100 leaves 45, in both iAmount and iUsable.
            Assert.Equal(45, Db.Stock(code, "iAmount"));
            Assert.Equal(45, Db.Stock(code, "iUsable"));
            Assert.Empty(dal.QueryForConfirm(house, "", "1", "", "", 10, 1, out rowCount).Rows);

            DataTable history = dal.QueryForHistory(house, "", "", "", "", "", "", "", 10, 1, out rowCount);
            Assert.Equal(2, rowCount);
            Assert.Equal(num, history.Rows[0]["Num"]);
            Assert.Equal("68.75", dal.QueryTotalMoney(house, "", "", "", "", "", "", ""));
            // Table 1 of the print set holds the two detail lines.
            Assert.Equal(2, dal.QueryForPrint(num).Tables[1].Rows.Count);

            Assert.Equal(1, dal.Delete(num));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("select count(*) from tb_LossList where lNum=@p0", num)));
        }
    }

    public class RecipeTemplateDALTests
    {
        [Fact]
        public void TemplateLinesLiveUnderTheirCategory()
        {
            RecipeTemplateDAL dal = new RecipeTemplateDAL();
            string u = Db.U();
            // A top category at level 0 and a level-2 category under it.
            Db.Exec("insert into tb_RecipeType(rName,rParentID,rLevel,rOrderID) values(@p0,0,0,1)", "类" + u);
            string parent = Db.Scalar("select rID from tb_RecipeType where rName=@p0", "类" + u).ToString();
            Db.Exec("insert into tb_RecipeType(rName,rParentID,rLevel,rOrderID) values(@p0,@p1,2,2)", "方" + u, parent);
            string child = Db.Scalar("select rID from tb_RecipeType where rName=@p0", "方" + u).ToString();

            var names = dal.QueryCategory("2").Rows.Cast<DataRow>().Select(r => r["rName"]).ToList();
            Assert.Contains("方" + u, names);
            Assert.DoesNotContain("类" + u, names);
            // 100 refuses to delete a category that still has a child; 200 later confirms a
            // delete.
            Assert.Equal(100, dal.DeleteCategory(parent));

            int code = Db.Drug("药" + u, "0.25g", "西药", 10, "B1", 50, 2m);
            Db.Exec("insert into tb_Inventory(iCode,iBatch,iAmount,iUsable,iPrice) values(@p0,'B2',5,5,2)", code);
            string lines = "药" + u + "Θ0.25gΘ盒Θ2Θ1片Θ口服Θ0☺无" + u + "Θ10mlΘ支Θ1Θ1支Θ静滴Θ1";
            Assert.True(dal.Save(child, lines, "描述") > 0);
            DataTable saved = dal.Query(child);
            Assert.Equal(new[] { "药" + u, "无" + u }, saved.Rows.Cast<DataRow>().Select(r => (string)r["rName"]));
            Assert.Equal("描述", saved.Rows[0]["rDescription"]);
            // Only the stocked drug comes back, with 50 usable from batch B1 alone: the B2 row
            // without a valid date adds nothing, and the line with no drug is left out.
            DataRow withStock = Assert.Single(dal.QueryForRecipe(child).Rows.Cast<DataRow>());
            Assert.Equal(50, withStock["iUsable"]);
            Assert.Equal("方" + u, dal.GetHashtableById(child)["rName"]);

            Assert.Equal(200, dal.DeleteCategory(child));
            // Deleting the category also removes its template lines.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("select count(*) from tb_RecipeTemplate where rParentID=@p0", child)));
            Assert.Equal(200, dal.DeleteCategory(parent));
        }
    }

    public class WesternDALTests : IDisposable
    {
        public void Dispose() { HttpContext.Current = null; }

        [Fact]
        public void RecipeTakesStockCostsAndMovesThroughItsStates()
        {
            WesternDAL dal = new WesternDAL();
            string u = Db.U(), name = "人" + u;
            // A recipe number is today's date and four digits; a code is the year and six digits.
            Assert.Matches("^" + DateTime.Now.ToString("yyyyMMdd") + @"\d{4}$", dal.GetNum());
            Assert.Matches("^" + DateTime.Now.Year + @"\d{6}$", dal.GetCode());
            int drug = Db.Drug("西" + u, "0.25g", "西药", 10, "WB", 100, 2.5m);
            Db.Exec("insert into tb_Treat(tName,tUnit,tPrice,tLevel) values(@p0,N'次',30,2)", "查" + u);
            object exam = Db.Scalar("select tID from tb_Treat where tName=@p0", "查" + u);
            // The exam line carries the treatment's tID as its code and 检查 as its type, priced 30.
            string examLine = Db.Line("查" + u, "", "次", "1", "", "", "0", "", "", "30", "检查", exam);
            string num = Db.Save("西药", "", Db.Head(name, "西药", 1),
                Db.Line("西" + u, "0.25g", "盒", "10", "2", "口服", "0", "WB", "2027-01-01", "2.5", "药品", drug) + "☺" + examLine, "");
            // Saving takes the line's total of 10 from iUsable only; iAmount keeps 100.
            Assert.Equal(90, Db.Stock(drug, "iUsable"));
            Assert.Equal(100, Db.Stock(drug, "iAmount"));
            Hashtable cost = dal.GetHashtableForCost(num);
            // Drug 10 × 2.5 = 25, exam 30, material 5 and registration 1 sum to 61 as account and
            // real; the expected balance is 60.
            Assert.Equal(new object[] { 25m, 30m, 5m, 1m, 61m, 61m, 60m },
                new[] { "cWesternDrug", "cWesternCure", "cMaterial", "cAccumulate", "cAccount", "cReal", "balance" }.Select(k => cost[k]));
            Assert.Equal("王医生", dal.Query(num).Rows[0]["wCreateMan"]);
            Assert.Equal(2, dal.QueryWesternDrugAndTreat(u).Rows.Count);
            Assert.Equal(100, dal.QueryDetails(num, "").Rows[0]["iAmount"]);

            int rowCount = -1;
            // Runs the list query with the charge, dispensing, check and doctor filters and
            // returns its row count.
            Func<string, string, string, string, int> count = (charge, dispensing, check, doctor) =>
            {
                dal.Query("西药", "", "", name, "", "", "", charge, dispensing, check, doctor, 10, 1, out rowCount);
                return rowCount;
            };
            // The creating doctor sees the recipe, another doctor does not, and 超级管理员 sees it
            // without being its doctor.
            Assert.Equal(1, count("1", "1", "1", "王医生"));
            Assert.Equal(0, count("", "", "", "李医生"));
            Assert.Equal(1, count("", "", "", "超级管理员"));
            // After charging, the filter 1 no longer matches while 已收费 does, so 1 selects recipes
            // still waiting; dispensing and check behave alike.
            Assert.Equal(1, dal.ConfirmCharge(num));
            Assert.Equal(0, count("1", "", "", ""));
            Assert.Equal(1, count("已收费", "", "", ""));
            Assert.Equal(1, dal.ConfirmDispensing(num));
            Assert.Equal(1, count("", "已发药", "", ""));
            Assert.Equal(1, dal.ConfirmRecipeCheck(num));
            Assert.Equal(0, count("", "", "1", ""));
            // After charge, dispensing and check, iAmount has lost the 10 too.
            Assert.Equal(90, Db.Stock(drug, "iAmount"));
            dal.QueryForHistory("西药", name, "", "", "", "", 10, 1, out rowCount);
            Assert.Equal(2, rowCount);
            Assert.Equal("61.00", dal.QueryTotalMoney(num, "", "", "", ""));

            // With true each line gets its spec and quantity with unit; with false a line gives
            // only its name, followed by a usage line.
            string recipe = dal.CreateContentForPrint(num, true);
            Assert.StartsWith("<li>1.西" + u + "<span style=\"padding-left:2em\">0.25g</span>&times;<span style='font-family:黑体;font-size:13pt;'>10盒</span></li>", recipe);
            Assert.EndsWith("2</span>口服</li><li>2.查" + u + "<span style=\"padding-left:2em\"></span><span style='font-family:黑体;font-size:13pt;'>1次</span><span style=\"padding-left:2em\"></span></li>", recipe);
            Assert.StartsWith("<li>1.西" + u + "</li><li><span style=\"padding-left:1em\">用法：</span>", dal.CreateContentForPrint(num, false));
            Assert.Equal("未打印", dal.QueryPrintStatus(num));
            dal.UpdatePrintStatus(num);
            Assert.Equal("已打印", dal.QueryPrintStatus(num));
            Assert.Equal("10.00", dal.countTotal("2.5", "4"));

            Hashtable edit = Db.Head(name, "西药", 1);
            edit["wNum"] = num;
            edit["wCode"] = dal.Query(num).Rows[0]["wCode"];
            Db.Save("西药", num, edit, Db.Line("西" + u, "0.25g", "盒", "4", "2", "口服", "0", "WB", "2027-01-01", "2.5", "药品", drug), "");
            // Re-saving with a total of 4 returns the old 10 and takes 4, so iUsable goes from 90
            // to 96, and the drug cost becomes 4 × 2.5 = 10.
            Assert.Equal(96, Db.Stock(drug, "iUsable"));
            Assert.Equal(10m, dal.GetHashtableForCost(num)["cWesternDrug"]);
            Assert.Equal("王医生", dal.Query(num).Rows[0]["wUpdateMan"]);

            Assert.True(dal.Delete(num) > 0);
            Assert.Empty(dal.QueryDetails(num, "").Rows);
            Assert.Empty(dal.QueryForCost(num).Rows);
        }
    }

    public class DatabaseRuleTests : IDisposable
    {
        public void Dispose() { HttpContext.Current = null; }

        [Fact]
        public void RulesTheDataCanHide()
        {
            // A Chinese line's quantity is wReal × wAmount: in the stock, the check and the cost.
            WesternDAL dal = new WesternDAL();
            string u = Db.U();
            int herb = Db.Drug("草" + u, "", "中药", 1, "HB", 1000, 0.1m);
            string num = Db.Save("中药", "", Db.Head("人" + u, "中药", 3),
                Db.Line("草" + u, "", "g", "0", "10", "", "0", "HB", "2027-01-01", "0.1", "药品", herb), "");
            // The line's real of 10 times 3 doses takes 30, 1000 − 30 = 970, and costs 30 × 0.1 =
            // 3, though the line's total is 0.
            Assert.Equal(970, Db.Stock(herb, "iUsable"));
            Assert.Equal(3m, dal.GetHashtableForCost(num)["cChineseDrug"]);
            dal.ConfirmRecipeCheck(num);
            Assert.Equal(970, Db.Stock(herb, "iAmount"));
            Assert.Single(dal.QueryChineseDrug(u).Rows);
            // The expected layout puts the one herb in a three-column table padded with empty
            // cells and a second empty row, then the doses and main usage.
            Assert.Equal("<table class='datatable'><tr><td>草" + u + "<span style=\"padding-left:1em\">10</span><span style=\"padding-left:1em\">g</span></td>"
                + "<td></td><td></td></tr><tr><td></td><td></td><td></td></tr></table><li><span style=\"padding-left:2em\">取</span>3剂、水煎服</li>",
                dal.CreateContentForChinese(num));

            // One injection line flags the recipe.
            string injected = Db.Save("西药", "", Db.Head("人" + u, "西药", 1),
                Db.Line("针" + u, "", "支", "1", "1支", "静滴", "1", "", "2027-01-01", "3", "药品", 0), "");
            // The line's injection cell is 1, with drug code 0 and no batch.
            Assert.Equal(1, Convert.ToInt32(dal.GetHashtableById(injected)["haveInjection"]));

            // A loss report is confirmed only once.
            LossDAL loss = new LossDAL();
            int code = Db.Drug("损" + u, "", "西药", 4, "B", 40, 1m);
            Hashtable ht = new Hashtable { { "lWarehouse", "库" + u } };
            loss.Save("", ht, code + "ΘBΘ2027-01-01Θ8Θ8Θ0.25Θ");
            Assert.Equal(1, loss.Confirm((string)ht["lNum"], "李四"));
            Assert.Equal(0, loss.Confirm((string)ht["lNum"], "李四"));
            // Only the first confirm takes 0.25 × subsection 4 = 1 off the 40.
            Assert.Equal(39, Db.Stock(code, "iAmount"));

            // The database's age is AgeHelper's, also at month ends and leap days; other characters keep their place in a spell code.
            DateTime today = DateTime.Now.Date;
            // Besides the plain cases, 31 January of last year tests a month end, 29 February 2020
            // a leap day, and tomorrow the empty age.
            foreach (DateTime birth in new[] { today, today.AddDays(-10), today.AddMonths(-1), today.AddMonths(-1).AddDays(-1),
                new DateTime(today.Year - 1, 1, 31), today.AddYears(-2), today.AddYears(-2).AddDays(-1), new DateTime(2020, 2, 29), today.AddDays(1) })
                Assert.Equal(AgeHelper.getAge(birth.ToString("yyyy-MM-dd")), Db.Scalar("select dbo.f_calculateAge(@p0)", birth));
            // Each Chinese character gives its initial, the letter is upper-cased, and the digit
            // and space stay where they were.
            Assert.Equal("GMA1 AZZ", new DiagnosisDAL().getSpellCode("感冒a1 啊匝座"));
        }
    }
}
