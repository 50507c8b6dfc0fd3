/*
 * Converts column values read from a database into CLR types, returning a fixed default when a
 * value is DBNull.
 */
using System;
using Microsoft.SharePoint;


namespace ZentaRel.RenmeTo.Utilities
{
    class DatabaseUtilities
    {

        /// <summary>
        /// Doubles each single quote, e.g. it's becomes it''s; a null input throws.
        /// </summary>
        internal static string EscapeForSql(string input)
        {
            return input.Replace("'", "''");
        }

        internal static String GetDatabaseString(object s, Boolean nullable)
        {

            // Only DBNull is special-cased; a plain null reaches ToString and throws.
            if (s is System.DBNull)
            {
                if (nullable)
                {
                    return null;
                }
                return String.Empty;
            }
            else return s.ToString();
        }



        internal static Guid GetDatabaseGuid(object g)
        {
            if (g is System.DBNull) return Guid.Empty;
            return new Guid(g.ToString());
        }
        internal static double GetDatabaseDouble(object g)
        {
            if (g is System.DBNull) return 0;
            // Parses the text with the current culture's number format.
            return double.Parse(g.ToString());
        }


        internal static DateTime GetDatabaseDateTime(object d)
        {
            if (d is System.DBNull) return DateTime.MinValue;
            // Needs a boxed DateTime; any other type throws InvalidCastException.
            return (DateTime)d;
        }

        internal static byte[] GetDatabaseByteArray(object ba)
        {
            if (ba is System.DBNull) return null;
            return (byte[])ba;
        }

        internal static Boolean GetDatabaseBool(object b, Boolean defaultValue)
        {
            if (b is System.DBNull) return defaultValue;
            return ((Boolean)b);
        }

        internal static long GetDatabaseLong(object l)
        {
            // -1 marks DBNull, so it cannot be told apart from a stored -1.
            if (l is System.DBNull) return -1;
            return Convert.ToInt64(l);
        }

        public static int GetDatabaseInt(object i)
        {
            return GetDatabaseInt(i, -1);
        }

        public static int GetDatabaseInt(object i, int defaultValue)
        {
            if (i is System.DBNull) return defaultValue;
            // Convert.ToInt32 throws OverflowException outside the int range, e.g. for a long of
            // 3000000000.
            return Convert.ToInt32(i);
        }

    }
}
