namespace ConnectSv
{
    // Hang so tham chieu dung chung voi server.
    public static class SvReference
    {
        public static class Card
        {
            // so sao khung the ninja khoi dau
            public const int Synchro = 3;
        }

        public static class Icon
        {
            // bac bieu tuong he (0 = ban thuong)
            public const int Element = 0;
        }
    }
}
