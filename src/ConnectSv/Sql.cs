namespace ConnectSv
{
    // Chuoi SQL co dau nhay: N'...' (unicode), nhay don nhan doi.
    public static class Sql
    {
        public static string Str(string s)
        {
            if (s == null) return "NULL";
            return "N'" + s.Replace("'", "''") + "'";
        }
    }
}
