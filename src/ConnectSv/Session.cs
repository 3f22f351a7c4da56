namespace ConnectSv
{
    // Phien dang nhap hien tai (token gui kem moi request).
    public static class Session
    {
        public static string Token;
        public static string UName;
        public static string RememberToken;
        // 401/403 -> true, man dang nhap bao roi tat.
        public static bool Expired;
        public static bool AskContact;

        // Quen phien: dang xuat hoac het han.
        public static void Clear()
        {
            Token = null;
            UName = null;
            RememberToken = null;
            AskContact = false;
            // Chat dung vong poll cua tai khoan cu, dang nhap lai thi poll moi.
            ChatClient.OnSessionCleared();
        }
    }
}
