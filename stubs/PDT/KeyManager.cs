// Replaces the maker's key manager (PDT.BL.AXS.Managers.KeyManager), which can't be had.
using System;

namespace PDT.BL.AXS.Managers
{
    public static class KeyManager
    {
        public static class CryptographicUtility
        {
            public static string Decrypt(string text) => throw new NotImplementedException();
        }
    }
}
