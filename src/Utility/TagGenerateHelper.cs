/*
 * Generates replacement DICOM values by value representation (VR). It returns random codes,
 * current date or time strings, random numbers, GUID text, prefixed patient names or numeric UIDs.
 * Each call creates its own Random, so results are not reproducible between calls. Any VR outside
 * the switch, including null, yields an empty string.
 */
using System.Windows.Interop;

namespace DicomEditor.Utility
{
    public static class TagGenerateHelper
    {
        public static string GenerateDicomValueByTag(string currentTagValue, string studyId, string vr)
        {
            var rd = new Random();
            switch (vr)
            {
                case "AE":
                    return GenerateRandomCodeString(16);

                case "AS":
                    // The age is zero-padded to three digits, for example 7 gives "007Y".
                    return $"{rd.Next(0, 100):D3}Y";

                case "CS":
                    return GenerateRandomCodeString(16);

                case "DA":
                    return DateTime.Now.ToString("yyyyMMdd");

                case "DS":
                    // A value from 0 to just under 100 with six decimals, for example "37.125000".
                    return (rd.NextDouble() * 100).ToString("F6");

                case "DT":
                    return DateTime.Now.ToString("yyyyMMddHHmmss.ffffff");

                case "TM":
                    return DateTime.Now.ToString("HHmmss");

                case "IS":
                    // The upper bound is exclusive, so the value is from 0 to 999999.
                    return rd.Next(0, 1000000).ToString();

                case "LO":
                    return GenerateGuidString();

                case "PN":
                    return GeneratePatientNameTag(currentTagValue);

                case "SH":
                    // The 16 characters are drawn from the concatenated studyId and
                    // currentTagValue. If studyId is empty, they come from the alphanumeric set
                    // instead.
                    return GenerateRandomCodeString(studyId,currentTagValue,16);

                case "UI":
                    return GenerateSecureNumericUid();

                default:
                    return "";
            }
        }

        public static string GeneratePatientNameTag(string checkKeys="")
        {
            // The prefix comes from settings. "Anonymous" is used only when the setting is null.
            var prefix = DicomEditor.Properties.Settings.Default.PatientNamePrefix ?? "Anonymous";
            // Empty inputs push the helper onto its 36-character alphanumeric fallback, giving the
            // prefix plus 10 random characters.
            return prefix+GenerateRandomCodeString("", "", 10);
        }

        public static string GenerateGuidString()
        {
            return $"{Guid.NewGuid():N}";
        }

        public static string GenerateRandomCodeString(int length)
        {
            var random = new Random();
            // The alphabet has 37 characters, the 36 alphanumerics plus underscore.
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// 如果studyId不为空则以studyId，currentId为基底生成，保证生成的code在研究下唯一，如果studyid为空，则生成随机id
        /// </summary>
        /// <param name="studyId"></param>
        /// <param name="currentId"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private static string GenerateRandomCodeString(string studyId,string currentId,int length)
        {
            var baseString = studyId + currentId;

            if(string.IsNullOrEmpty(studyId))
            {
                baseString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            }

            var random = new Random();
            // Each output character is picked independently from baseString, so characters may
            // repeat.
            return new string(Enumerable.Repeat(baseString, length).Select(s => s[random.Next(s.Length)]).ToArray());
        }

        public static string GenerateSecureNumericUid()
        {
            // 获取高质量的 GUID 字节
            Guid guid = Guid.NewGuid();
            byte[] bytes = guid.ToByteArray();

            // 将 16 字节分割成 8 个 2 字节块（WORD）
            List<string> wordList = [];
            // The 16 GUID bytes give eight components, each masked to the range 0 to 32767.
            for (int i = 0; i < bytes.Length; i += 2)
            {
                // 确保使用有符号 WORD（类似 C# 的 short）
                short word = BitConverter.ToInt16(bytes, i);

                // 去除符号位
                wordList.Add((word & 0x7FFF).ToString());
            }

            // 过滤空值（理论不会发生）
            var validWords = wordList
            .Where(c => !string.IsNullOrEmpty(c))
            .Select(c => c.TrimStart('0')) // 去除前导零
            .Where(c => !string.IsNullOrEmpty(c));

            // 拼接结果
            var result = string.Join(".", validWords);

            // 最终保险处理（理论上不会超过 64）
            // 生成的根UID前缀
            result = "1.2." + result;
            if (result.Length > 64)
            {
                return result[..64];
            }
            return result;
        }

    }
}
