namespace ConnectSv
{
    // Header X-Notify server gui kem response: danh sach cach nhau dau phay,
    // "mail" = hop thu doi, "broadcast" = tin the gioi doi.
    public static class Notify
    {
        public static float LastRequestAt { get; internal set; }
        static bool changed, broadcastChanged;

        public static void OnHeader(string value)
        {
            foreach (string part in value.Split(','))
            {
                string p = part.Trim();
                if (p == "mail") changed = true;
                else if (p == "broadcast") broadcastChanged = true;
            }
        }

        // Lay co roi xoa, moi thay doi chi xu ly 1 lan.
        public static bool TakeChanged()
        {
            bool c = changed;
            changed = false;
            return c;
        }

        public static bool TakeBroadcastChanged()
        {
            bool c = broadcastChanged;
            broadcastChanged = false;
            return c;
        }
    }
}
