using System;
namespace Styx.Token.UserManager
{
    /// <summary>
    /// Lớp tiện ích, trợ giúp cho quá trính xử lý
    /// </summary>
    class SxUtils  
    {
        // Hằng số chiều dài AFRL V1
        internal const uint STYX_AFRL_V1_LENGTH = 248;

        /// <summary>
        /// Lấy Id thư viện dựa vào tên
        /// </summary>
        /// <param name="_ModuleName">Tên thư viện</param>
        /// <returns>Id thư viện</returns>
        public static uint GetModuleIdByName(string _ModuleName)
        {
            // Unknown names, including null, fall back to 0, the same id as "iKey". Comparisons
            // are case-sensitive, so "etoken" also maps to 0.
            uint ModuleId = 0;
            if(_ModuleName=="iKey")
            {
                ModuleId = 0;
            }
            else if(_ModuleName == "eToken")
            {
                ModuleId = 1;
            }
            else if(_ModuleName=="ePass")
            {
                ModuleId = 2;
            }
            else if(_ModuleName=="mToken")
            {
                ModuleId = 3;
            }
            else if(_ModuleName == "OpenSC")
            {
                ModuleId = 4;
            }
            return ModuleId;
        }

        /// <summary>
        /// Lấy tên thư viện dựa vào Id
        /// </summary>
        /// <param name="_moduleId">Id thư viện</param>
        /// <returns>Tên thư viện</returns>
        public static string GetModuleNameById(uint _moduleId)
        {
            string ModuleName = "";
            // This must stay the inverse of GetModuleIdByName. Ids above 4 give an empty string.
            switch (_moduleId)
            {
                    case 0:
                        ModuleName = "iKey";
                    break;

                    case 1:
                        ModuleName = "eToken";
                    break;

                    case 2:
                        ModuleName = "ePass";
                    break;

                    case 3:
                        ModuleName = "mToken";
                    break;

                    case 4:
                        ModuleName = "OpenSC";
                    break;
            }
            return ModuleName;
        }

        /// <summary>
        /// Reads two hex digits per byte; for example, "0A1B" gives { 0x0A, 0x1B }. Null, empty,
        /// odd-length or non-hex input all give an empty array, so the result does not distinguish
        /// bad input from no input.
        /// </summary>
        public static byte[] HexStringToByteArray(string _HexString)
        {
            byte[] result = new byte[0];
            if (string.IsNullOrEmpty(_HexString))
            {
                // Trả lại byte array rỗng
                return result;
            }

            // Xóa bỏ dấu cách
            string _hexString = _HexString.Trim();

            // Kiểm tra chiều dài chuỗi
            if (_hexString.Length % 2 != 0)
            {
                // Trả lại byte array rỗng
                return result;
            }

            // Cấp phát phần bộ nhớ kết quả
            result = new byte[_hexString.Length / 2];
            // The odd-length check counts the trimmed text. Only FormatException is caught here;
            // other exception types from Convert.ToByte reach the caller.
            try
            {
                for (int i = 0; i < _hexString.Length; i += 2)
                {
                    result[i / 2] = System.Convert.ToByte(_hexString.Substring(i, 2), 16);
                }
            }
            catch (System.FormatException)
            {
                return new byte[0];
            }
            return result;
        }
    }
}
