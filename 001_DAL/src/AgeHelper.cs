/*
 * Turns a birth date string into an age label whose unit depends on how old the person is: days,
 * then months, then years. getAge picks the unit from today's date, and calCount counts whole
 * units by repeated stepping.
 */
using System;

namespace DAL
{
    public class AgeHelper
    {
        /// <summary> 
        /// 根据出生日期返回年龄
        /// </summary>
        /// <param name="birthday"></param>
        /// <returns></returns>
        public static string getAge(string birthday)
        {
            // Stays empty for a future birth date or for any input Convert.ToDateTime rejects,
            // such as an empty string, because the catch below swallows the exception.
            string age = "";
            try
            {
                DateTime birthdate = Convert.ToDateTime(birthday);
                DateTime compareDate = DateTime.Now.Date;
                if (birthdate > compareDate)
                {
                    return age;
                }
                DateTime calDate = birthdate.AddMonths(1);
                DateTime calDate2 = birthdate.AddYears(2);
                // Up to one month old counts days, past one month but not over two years counts
                // months, and anything older counts years.
                int m = DateTime.Compare(compareDate, calDate);
                int y = DateTime.Compare(compareDate, calDate2);
                if (m <= 0)
                {
                    age = calCount(birthdate, compareDate, 1) + "-天";
                }
                else if (m > 0 && y <= 0)
                {
                    age = calCount(birthdate, compareDate, 2) + "-月";
                }
                else
                {
                    age = calCount(birthdate, compareDate, 3) + "-岁";
                }
            }
            catch
            {
            }
            return age;
        }

        /// <summary>
        /// Adds one unit at a time from calDate until it passes compareDate, then backs off one, so
        /// the result is the number of whole units elapsed. For a birth three days ago, steps one
        /// to three stay within today, step four passes it, and count drops from 4 to 3. A birth
        /// today gives 0. Each step builds on the previous result, so a month-end day clamped by
        /// AddMonths carries forward.
        /// </summary>
        private static int calCount(DateTime calDate, DateTime compareDate, int type)
        {
            int count = 1;
            DateTime dtTemp = calDate;
            while (true)
            {
                if (type == 1)
                {
                    dtTemp = dtTemp.AddDays(1);
                }
                else if (type == 2)
                {
                    dtTemp = dtTemp.AddMonths(1);
                }
                else if (type == 3)
                {
                    dtTemp = dtTemp.AddYears(1);
                }
                if (DateTime.Compare(dtTemp, compareDate) > 0)
                {
                    count--;
                    break;
                }
                count++;
            }
            return count;
        }
    }
}
