/*
 * Holds the helpers behind the pages: HTTP calls to the campus server that return ResponseJson, a
 * search of local drives for slmgr.vbs and ospp.vbs, cscript runs of those scripts that set the
 * KMS host and activate, and translation of failed script output into advice text. Error handling
 * chains ExtractErrorKeyword into GetErrorSolution: a keyword found in the output picks an error
 * type, and the type picks a message. The two requests share one HttpClient. The searches and
 * script runs block, so MainPage calls them through Task.Run.
 */
using Microsoft.Win32;
using TALROTEC.Properties;
using MyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;

namespace TALROTEC
{
    static class ProjUtil
    {
        /// <summary>
        /// Endpoint that OuterLogin posts credentials to.
        /// </summary>
        public const string URL_OUTER = "https://software.campus.example/non-campus/outer_v2.php";
        /// <summary>
        /// Endpoint that GetPublicIPInfo reads the caller's IP and network flag from.
        /// </summary>
        public const string URL_IPINFO = "http://software.campus.example/non-campus/ipinfo.php";
        /// <summary>
        /// KMS host used when the caller is on the school network.
        /// </summary>
        public const string KMS_HOST = "kms.campus.example";
        /// <summary>
        /// KMS host used by off-campus users after login.
        /// </summary>
        public const string PROXY_KMS_HOST = "software.campus.example";

        /// <summary>
        /// Builds a new dictionary on each access. Keys are substrings searched for in script
        /// output, and several keys can share one type: three codes map to KmsErr_Time, and a
        /// Chinese phrase, an English phrase and a code all map to KmsErr_KmsCount. The KmsErr type
        /// has no case of its own in GetErrorSolution, so it gets the default message.
        /// </summary>
        public static Dictionary<string, string> ErrorTypes
        {
            get
            {
                return new Dictionary<string, string>{
                    { "0x8007232A", "KmsErr"},
                    { "0x8007007B", "KmsErr_Batch"},
                    { "0x8007232B", "KmsErr_KmsServer"},
                    { "0xC004F00F", "KmsErr_RebootAto"},
                    { "0xC004F035", "KmsErr_OemBios"},
                    { "0xC004F039", "KmsErr_Time"},
                    { "0xC004F069", "KmsErr_Time"},
                    { "0xC004F074", "KmsErr_Time"},
                    { "OEM_SLP", "KmsErr_Oem"}, //(Error code: 0xC004F034)]
                    { "報告的計數不足", "KmsErr_KmsCount" }, //(Error code: 0xC004F038)
                    { "The count reported by your Key Management Service (KMS) is insufficient", "KmsErr_KmsCount" },
                    { "0xC004F038", "KmsErr_KmsCount" },
                    { "RETAIL", "KmsErr_Retail" }, //(Error code: 0xC004F015)
                    { "0xC004C003", "KmsErr_OfficeStarter"}, //(System Error 0xC004C003 returned.)
                    { "0x80070424", "KmsErr_0x80070424" },
                };
            }
        }

        /// <summary>
        /// Returns the first key that occurs in the output (case-sensitive substring match). If
        /// none occurs, it returns the whole output so the default advice can echo it. For example,
        /// output containing 0xC004F074 yields that key, which GetErrorSolution maps to
        /// KmsErr_Time. A null argument throws on the IndexOf call.
        /// </summary>
        public static string ExtractErrorKeyword(string commandOutput)
        {
            foreach (string errorKeyword in ErrorTypes.Select(item => item.Key))
            {
                if (commandOutput.IndexOf(errorKeyword) != -1)
                {
                    return errorKeyword;
                }
            }
            return commandOutput;
        }

        public static string GetErrorSolution(string errorKeyword)
        {
            // Any text that is not a key, such as raw output passed through from
            // ExtractErrorKeyword, stays KmsErr and falls through to the default case, which
            // prints that text between dashed lines.
            string errorType = "KmsErr";
            if (ErrorTypes.ContainsKey(errorKeyword))
            {
                errorType = ErrorTypes[errorKeyword];
            }

            switch (errorType)
            {
                case "KmsErr_Batch":
                    return "錯誤碼為：0x8007007B，目前這個問題的處理方式，只能先改用批次檔認證的流程認證一次，之後此程式才能成功認證。故麻煩您改用(一次)此網址的流程。 https://inc.campus.example/files/15-1002-86272,c6946-1.php?Lang=zh-tw" + Environment.NewLine +
                        "Error code: 0x8007007B. Please use the mothod https://inc.campus.example/files/15-1002-86272,c6946-1.php?Lang=zh-tw";

                case "KmsErr_KmsServer":
                    return "你的網路設定有問題，讓系統無法連線至KMS server，請確認你的IP設定值，是否設定正確，例如範例大學校內的NETMASK一般都是\"255.255.255.0\"，而您設定成\"255.255.0.0\"等等類似的設定錯誤。請您再次確認一次網路設定，若還是認證不成功，請把您電腦上的ip設定情況記下來，並與此錯誤碼一併Mail給圖資處(helpdesk@campus.example)，我們幫你進行處理。" + Environment.NewLine +
                        "Your computer ip address, gateway, netmask setting not correct. Please check your computer ip address configuration.";

                case "KmsErr_RebootAto":
                    return "錯誤碼為：0xC004F00F，請重新啟動電腦後再進行認證動作，若還是認證失敗，請來信告訴我們(helpdesk@campus.example)，信中請附上錯誤碼資料。" + Environment.NewLine +
                        "Error code: 0xC004F00F. Please restart your computer, and try again. If still, please mail to us (helpdesk@campus.example).";

                case "KmsErr_OemBios":
                    return "你的電腦其BIOS為空機OEM版(不含作業系統的版本)，而校園授權版的Windows授權是升級授權，除非有另外購買的合法授權作業系統(任何一版)，否則依微軟公司之規定不得使用在空機上。" + Environment.NewLine +
                        "Windows Volume editions are licensed for upgrade only. Installing a Volume operating system on a computer that does not have a qualifying operating system installed is not supported.";

                case "KmsErr_Time":
                    return "請先確認系統日期與時間是否正常，同時時區須為\"(UTC +8) Taipei\"，並確認網路是否可以正常上網。若有問題，請修正後，再執行認證動作" + Environment.NewLine +
                        "Please check and confirm the system time to be \"(UTC +8) Taipei\"";

                case "KmsErr_Oem":
                    return "您電腦所安裝的作業系統是OEM版本，並不是學校提供之授權版本，OEM版本不能使用KMS認證。" + Environment.NewLine +
                        "Your operation system is OEM version, which is not supported by KMS.";

                case "KmsErr_KmsCount":
                    return "目前KMS伺服器計數不足，無法運作，請等待幾天再認證。" + Environment.NewLine +
                        "Currently the KMS server has insufficient count and cannot function. Please wait a few days before re-authentication.";

                case "KmsErr_Retail":
                    return "您電腦所安裝的是單機版本(或OEM版)，並不是學校提供之授權版本，此版本不能使用KMS認證。" + Environment.NewLine +
                        "Your program is RETIAL version, not need do activate.";

                case "KmsErr_OfficeStarter":
                    return "您電腦中有在一些筆電中會預先安裝的Office Starter版本，要先把Starter版本到\"新增移除程式\"中移掉，再重新安裝一次學校的KMS授權版本，才能正常執行認證流程。" + Environment.NewLine +
                        "You need remove Office Starter version first, then reinstall campus version office.";

                case "KmsErr_0x80070424":
                    return "錯誤碼為：0x80070424，此錯誤碼目前並無確切的決解方案，有學生回報曾使用 http://social.technet.microsoft.com/Forums/zh-TW/windows7cht/thread/dcfdf534-32ff-4928-8a34-7339cc4bfd0f/ 來成功處理，建議你先試試看，若還是不行請把此錯誤碼資訊一併Mail給圖資處(helpdesk@campus.example)，我們幫你進行處理。" + Environment.NewLine +
                        "Error code: 0x80070424. Please mail to helpdesk@campus.example .";

                default:
                    return "認證時發生的錯誤訊息為： / Your error message is:" + Environment.NewLine +
                        "----------" + Environment.NewLine +
                        errorKeyword + Environment.NewLine +
                        "----------" + Environment.NewLine +
                        "請copy此訊息來信告訴我們(helpdesk@campus.example)，由我們幫您處理。Please tell us by e-mail(helpdesk@campus.example).";
            }
        }

        public static string GetAppVersion()
        {
            // Version of this executable's assembly, formatted as its four dotted parts.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Created once and reused by both requests.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public static async Task<ResponseJson> GetPublicIPInfo()
        {
            // GetStringAsync throws on a non-success HTTP status, so callers receive an exception
            // rather than a ResponseJson.
            string json = await httpClient.GetStringAsync(URL_IPINFO);

            // 修掉PHP json_encode輸出只惡心MY C#! :/
            // \\n --> \n
            json = json.Replace("\\\\n", "\\n");

            JavaScriptSerializer deserializer = new JavaScriptSerializer();
            return deserializer.Deserialize<ResponseJson>(json);
        }

        /// <summary>
        /// Posts u_id and password as URL-encoded form fields. The status code is not checked, so
        /// the body is parsed whatever the server returned.
        /// </summary>
        public static async Task<ResponseJson> OuterLogin(string u_id, string password)
        {
            var query = new Dictionary<string, string>();
            query.Add("u_id", u_id);
            query.Add("password", password);
            var res = await httpClient.PostAsync(URL_OUTER, new FormUrlEncodedContent(query));

            // 修掉PHP json_encode輸出只惡心MY C#! :/
            string json = await res.Content.ReadAsStringAsync();

            // \\n --> \n
            json = json.Replace("\\\\n", "\\n");
            

            JavaScriptSerializer deserializer = new JavaScriptSerializer();
            return deserializer.Deserialize<ResponseJson>(json);
        }

        /// <summary>
        /// Checks Windows\System32 on C, D and E first, then recursively searches each drive root
        /// and takes the first hit. An exception at any point abandons the whole search and returns
        /// null, which activateWindows reports as not found.
        /// </summary>
        public static string FindSlmgr()
        {
            try
            {
                string fileName = "slmgr.vbs";
                string[] diskLetters = { "C", "D", "E" };

                // 有可能昰在installation mode, 有可能安裝時用的drive letter是其它的, X?
                foreach (string vbsDir in diskLetters.Select(disk => disk + @":\Windows\System32"))
                {
                    if (Directory.Exists(vbsDir))
                    {
                        string vbsPath = Path.Combine(vbsDir, fileName);
                        if (File.Exists(vbsPath))
                        {
                            return vbsPath;
                        }
                    }
                }

                // 如果windows在installation mode, 安裝盤號不確定, 所以必須純暴力找路徑
                foreach (string diskLetter in diskLetters)
                {
                    // Null means the file is not on this drive, so the next letter is tried.
                    string path = FileSystemUtil.EnumerateFilesRecursive(diskLetter + @":\", fileName).FirstOrDefault();
                    if (path != null)
                    {
                        return path;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        public static string SetWindowsKmsHost(string slmgrPath, string kmsHost)
        {
            // Runs slmgr /skms with the host. The caller decides success by looking for the
            // confirmation phrase in the returned text.
            return CommandLineUtil.RunCommands(CommandLineUtil.ComposeCommand("cscript", slmgrPath, "/skms", kmsHost));
        }

        public static string ActivateWindows(string slmgrPath)
        {
            // Runs slmgr /ato. The caller searches the returned text for the activation phrase or
            // an error keyword.
            return CommandLineUtil.RunCommands(CommandLineUtil.ComposeCommand("cscript", slmgrPath, "/ato"));
        }

        /// <summary>
        /// Looks under Microsoft Office in both Program Files folders on C, D and E, then falls
        /// back to a full recursive drive search. Any exception ends the search with null.
        /// </summary>
        public static string FindOspp()
        {
            try
            {
                string fileName = "ospp.vbs";
                string[] diskLetters = { "C", "D", "E" };

                foreach (string diskLetter in diskLetters)
                {
                    // Search root dirs: c:\Program Files or c:\ProgramFiles (x86)\Microsoft Office
                    foreach (string rootDir in new string[] { diskLetter + @":\Program Files\Microsoft Office", diskLetter + @":\Program Files (x86)\Microsoft Office" })
                    {
                        if (Directory.Exists(rootDir))
                        {
                            // Search for office root directories: c:\Program Files\Microsoft Office\Office14\ospp.vbs
                            foreach (string officeDir in Directory.GetDirectories(rootDir, "OFFICE*").OrderByDescending(verDir => verDir).ToArray())
                            {
                                string path = Path.Combine(officeDir, fileName);
                                if (File.Exists(path))
                                {
                                    return path;
                                }
                            }
                        }
                    }
                }

                // Powerful search, search entire root drive
                foreach (string diskLetter in diskLetters)
                {
                    string path = FileSystemUtil.EnumerateFilesRecursive(diskLetter + @":\", fileName).FirstOrDefault();
                    if (path != null)
                    {
                        return path;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        public static string SetOfficeKmsHost(string osppPath, string kmsHost)
        {
            // The host is joined to the switch as a single /sethst:host argument.
            return CommandLineUtil.RunCommands(CommandLineUtil.ComposeCommand("cscript", osppPath, "/sethst:" + kmsHost));
        }

        public static string ActivateOffice(string osppPath)
        {
            // Runs ospp /act. activateOffice looks for the English success phrase in the returned
            // text.
            return CommandLineUtil.RunCommands(CommandLineUtil.ComposeCommand("cscript", osppPath, "/act"));
        }
    }

    /// <summary>
    /// Shared reply shape for both endpoints. success is nullable so an absent field reads as null.
    /// data stays an object, and MainPage indexes it dynamically.
    /// </summary>
    class ResponseJson
    {
        public bool? success { get; set; }
        public string message { get; set; }
        public object data { get; set; }
    }
}
