/*
 * Calls SqlServerHelper's static methods against a live connection and checks each result through
 * the helper's own reads. Each test creates the tables, procedure or function it uses under
 * t_HelperTest names. Ps builds the parameters the statements share. The last test loads an
 * encrypted configuration in a separate AppDomain to exercise the decrypting path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Common.SysDataBase;
using Common.SysEncrypt;
using Xunit;

namespace Tests
{
    /// <summary>SqlServerHelper through Mono's SqlClient and the SQL Server stand-in (stubs/SqlServer).</summary>
    public class SqlServerHelperTests
    {
        private static SqlParameter[] Ps(params object[] idNameMoneyDay)
        {
            string[] names = { "@id", "@name", "@money", "@day" };
            return idNameMoneyDay.Select((v, i) => new SqlParameter(names[i], v)).ToArray();
        }

        private static void Create(string table)
        {
            // Uses the overload that takes neither a command type nor parameters.
            SqlServerHelper.ExecuteNonQuery("create table " + table + " (id int primary key, name nvarchar(50), money decimal(18,2), day datetime)");
        }

        [Fact]
        public void WritesWithParametersAndReadsAScalarAndTwoTables()
        {
            Create("t_HelperTestWrite");
            DateTime day = new DateTime(2024, 5, 6, 7, 8, 9);
            Assert.Equal(1, SqlServerHelper.ExecuteNonQuery("insert into t_HelperTestWrite values (@id, @name, @money, @day)", CommandType.Text, Ps(1, "张三", 12.5m, day)));
            Assert.Equal("张三", SqlServerHelper.ExecuteScalar("select name from t_HelperTestWrite where id = 1", CommandType.Text));
            // Two selects in one batch come back as two tables in the DataSet, in statement order.
            DataSet ds = SqlServerHelper.GetDataSet("select money, day from t_HelperTestWrite where id = @id select count(*) as n from t_HelperTestWrite", Ps(1));
            Assert.Equal(12.5m, ds.Tables[0].Rows[0]["money"]);
            // The datetime column returns the stored value unchanged, down to the second.
            Assert.Equal(day, ds.Tables[0].Rows[0]["day"]);
            Assert.Equal(1, ds.Tables[1].Rows[0]["n"]);
        }

        [Fact]
        public void AListOrDictionaryOfStatementsRollsBackWholeWhenOneFails()
        {
            Create("t_HelperTestList");
            // count*10 + sum(id) packs the row count and the ids into one number: a lone row 1
            // gives 11, and rows 1 and 3 would give 2*10+4 = 24.
            Func<object> ids = () => SqlServerHelper.ExecuteScalar("select count(*) * 10 + sum(id) from t_HelperTestList", CommandType.Text);
            Assert.Equal(2, SqlServerHelper.ExecuteNonQuery(new List<string> {
                "insert into t_HelperTestList (id) values (1)", "update t_HelperTestList set name = N'a' where id = 1" }));
            // Inserting id 1 again breaks the primary key. The insert of 2 before it must be
            // undone too, which the unchanged 11 shows.
            Assert.Throws<SqlException>(() => SqlServerHelper.ExecuteNonQuery(new List<string> {
                "insert into t_HelperTestList (id) values (2)", "insert into t_HelperTestList (id) values (1)" }));
            Assert.Equal(11, ids());

            string insert = "insert into t_HelperTestList (id, name) values (@id, @name)";
            // StringBuilder keys compare by reference, so the same insert text can appear twice as
            // separate entries, and null stands for a statement without parameters. Inserting 3
            // and deleting 1 leaves a lone row 3: 1*10+3 = 13.
            Assert.Equal(2, SqlServerHelper.ExecuteNonQuery(new Dictionary<StringBuilder, SqlParameter[]> {
                { new StringBuilder(insert), Ps(3, "b") }, { new StringBuilder("delete from t_HelperTestList where id = 1"), null } }));
            Assert.Throws<SqlException>(() => SqlServerHelper.ExecuteNonQuery(new Dictionary<StringBuilder, SqlParameter[]> {
                { new StringBuilder("delete from t_HelperTestList"), null },
                { new StringBuilder(insert), Ps(4, "c") }, { new StringBuilder(insert), Ps(4, "d") } }));
            // The delete and the first insert of 4 are rolled back along with the duplicate
            // insert, so the value is still 13.
            Assert.Equal(13, ids());
        }

        [Fact]
        public void ProcedureAndFunctionReturnValues()
        {
            SqlServerHelper.ExecuteNonQuery("create procedure t_HelperTestDouble @n int as begin return @n * 2 end");
            SqlServerHelper.ExecuteNonQuery("create function dbo.t_HelperTestWrap(@s nvarchar(20)) returns nvarchar(100) as begin return N'<' + @s + N'>' end");
            // The procedure's RETURN value comes back: 3 doubled gives 6.
            Assert.Equal(6, SqlServerHelper.ExecuteProcHaveReturn("t_HelperTestDouble", new SqlParameter("@n", 3)));
            Assert.Equal("<中>", SqlServerHelper.ExecuteFunction("dbo.t_HelperTestWrap", new SqlParameter("@s", "中")));
        }

        [Fact]
        public void EncryptedConStringIsDecrypted()
        {
            // A domain of its own, whose config holds ConString made by DESEncrypt.Encrypt and ConStringEncrypt "true".
            string config = Path.GetTempFileName();
            // The current connection string, encrypted, becomes the new domain's ConString.
            File.WriteAllText(config, "<configuration><appSettings><add key='ConString' value='" + DESEncrypt.Encrypt(SqlServerHelper.GetConnectString())
                + "' /><add key='ConStringEncrypt' value='true' /></appSettings></configuration>");
            AppDomain domain = AppDomain.CreateDomain("encrypted", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The lambda runs inside the other domain. Its result comes back through SetData
                // and GetData because a boxed int can be copied across domains.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("scalar", SqlServerHelper.ExecuteScalar("select 1", CommandType.Text)));
                Assert.Equal(1, domain.GetData("scalar"));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
