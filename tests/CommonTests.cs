/*
 * xUnit tests that call static helpers and compare each return with a literal: age text from a
 * birth date, SQL filter fragments, conversions with defaults, and DES and MD5 strings. The
 * assembly-level attribute below turns off test parallelization, so every test class in the
 * assembly runs one after another.
 */
using System;
using Common.SysEncrypt;
using Common.SysPage;
using DAL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class AgeTests
    {
        private static string Age(DateTime birth)
        {
            return AgeHelper.getAge(birth.ToString("yyyy-MM-dd"));
        }

        [Fact]
        public void AgeIsInDaysThenMonthsThenYears()
        {
            DateTime today = DateTime.Now.Date;
            Assert.Equal("10-天", Age(today.AddDays(-10)));
            // The bounds the test expects: a month and a day is still 1-月, exactly two years is
            // still 24-月, and one day more than two years turns to 2-岁.
            Assert.Equal("1-月", Age(today.AddMonths(-1).AddDays(-1)));
            Assert.Equal("5-月", Age(today.AddMonths(-5)));
            Assert.Equal("24-月", Age(today.AddYears(-2)));
            Assert.Equal("2-岁", Age(today.AddYears(-2).AddDays(-1)));
            Assert.Equal("30-岁", Age(today.AddYears(-30)));
        }

        [Fact]
        public void FutureOrUnreadableDateHasNoAge()
        {
            // Tomorrow and text that is no date both give an empty string rather than an error.
            Assert.Equal("", Age(DateTime.Now.Date.AddDays(1)));
            Assert.Equal("", AgeHelper.getAge("not a date"));
        }
    }

    public class CommonHelperTests
    {
        [Fact]
        public void QueryPiecesEscapeQuotesAndSkipEmptyValues()
        {
            // The quote in O'Brien comes back doubled inside the LIKE pattern, and an empty value
            // gives no clause at all.
            Assert.Equal(" and pName like '%O''Brien%' ", CommonHelper.GetLikeString("pName", "O'Brien"));
            Assert.Equal("", CommonHelper.GetLikeString("pName", ""));
            Assert.Equal(" and lConfirm='0' ", CommonHelper.GetEqualString("lConfirm", "0"));
            Assert.Equal("", CommonHelper.GetEqualString("lConfirm", null));
            Assert.Equal("", CommonHelper.GetEqualString("lConfirm", ""));
        }

        [Fact]
        public void BetweenTimeTakesEitherOrBothEnds()
        {
            Assert.Equal("", CommonHelper.GetBetweenTime("lDate", "", null));
            // The expected text must match exactly, so the space after the comma in the one-end
            // forms and its absence in the two-end form both count.
            Assert.Equal(" and datediff(dd,'2024-01-01', lDate)>=0 ", CommonHelper.GetBetweenTime("lDate", "2024-01-01", ""));
            Assert.Equal(" and datediff(dd,'2024-02-01', lDate)<=0 ", CommonHelper.GetBetweenTime("lDate", "", "2024-02-01"));
            Assert.Equal(" and datediff(dd,'2024-01-01',lDate)>=0 and datediff(dd,'2024-02-01',lDate)<=0 ",
                CommonHelper.GetBetweenTime("lDate", "2024-01-01", "2024-02-01"));
        }

        [Fact]
        public void ConversionsTurnEmptyAndNullIntoDefaults()
        {
            Assert.Equal(0, CommonHelper.ConTo<int>(DBNull.Value));
            Assert.Equal(0, CommonHelper.ConTo<int>(""));
            Assert.Equal(12, CommonHelper.ConTo<int>(12L));
            Assert.Equal(2.5m, CommonHelper.ConTo<decimal>("2.5"));
            Assert.Null(CommonHelper.ConTo<string>(null));
            // Assert.Throws demands exactly Exception, not a subclass, so ConTo must throw the
            // base type when an int is asked for as double.
            Assert.Throws<Exception>(() => CommonHelper.ConTo<double>(1));
            Assert.Equal(5, CommonHelper.ObjectToInt(null, 5));
            Assert.Equal(5, CommonHelper.ObjectToInt(DBNull.Value, 5));
            Assert.Equal(7, CommonHelper.ObjectToInt("7", 5));
        }
    }

    public class EncryptTests
    {
        [Fact]
        public void DesRoundTripsWithDefaultAndGivenKey()
        {
            string conString = "Data Source=127.0.0.1;User ID=sa";
            Assert.Equal(conString, DESEncrypt.Decrypt(DESEncrypt.Encrypt(conString)));
            string secret = DESEncrypt.Encrypt(conString, "clinic");
            Assert.Equal(conString, DESEncrypt.Decrypt(secret, "clinic"));
            // Encrypting with no key differs from encrypting with clinic, so the default key is
            // some other value.
            Assert.NotEqual(secret, DESEncrypt.Encrypt(conString));
        }

        [Fact]
        public void Md5GivesSixteenOrThirtyTwoCharacters()
        {
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Md5Helper.MD5("abc", 32));
            // The 16-character form is characters 8 to 23 of the 32-character digest; a length of
            // 8 yields an empty string.
            Assert.Equal("3CD24FB0D6963F7D", Md5Helper.MD5("abc", 16));
            Assert.Equal("", Md5Helper.MD5("abc", 8));
        }
    }
}
