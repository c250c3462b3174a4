/*
 * Reads and rewrites INI-style text files by section and key, and stops a second copy of the app
 * from running on Windows. Each IniParser method reads the whole file, strips carriage returns,
 * splits it into lines and walks them once. As it goes, it tracks whether the latest header
 * matches the requested section, ignoring case. Any exception is caught and turned into "" or
 * false. The write methods rebuild the text in a StringBuilder and replace the file with one
 * WriteAllText call, while only ini_load updates the shared ini_profile string.
 */
using System.Text;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace S302_CSHARP
{
    public class IniParser
    {
        /// <summary>
        /// Holds the last file text read by ini_load; a missing file leaves it empty.
        /// </summary>
        public static string ini_profile = "";

        /// <summary>
        /// Returns the trimmed text after the first '=' of the first matching key found under a
        /// header equal to section, ignoring case. It returns "" when the key or file is missing or
        /// an exception was caught. Example: "[Net]\nPort = 80" with ("net", "port") gives "80".
        /// </summary>
        public static string ini_load(string filePath, string section, string key)
        {
            try
            {
                ini_profile = File.Exists(filePath) ? File.ReadAllText(filePath) : "";

                string[] lines = ini_profile.Replace("\r", "").Split('\n');
                bool inSection = false;
                
                foreach (string line in lines)
                {
                    string l = line.Trim();
                    // Lines starting with ';' are comments and are skipped along with blank lines.
                    if (string.IsNullOrEmpty(l) || l.StartsWith(";")) continue;
                    
                    if (l.StartsWith("[") && l.EndsWith("]"))
                    {
                        // Every header resets inSection, so keys in other sections are never read,
                        // while a repeated header with the same name re-enters the section.
                        inSection = l.Substring(1, l.Length - 2).ToLower() == section.ToLower();
                    }
                    else if (inSection)
                    {
                        int idx = l.IndexOf('=');
                        // idx > 0 rejects lines without '=' and lines that start with '=', so an
                        // empty key never matches.
                        if (idx > 0 && l.Substring(0, idx).Trim().ToLower() == key.ToLower())
                        {
                            return l.Substring(idx + 1).Trim();
                        }
                    }
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Sets key to value in section and saves the file, returning false if reading or writing
        /// threw. Only the first matching line is replaced. A key missing from the section is
        /// inserted before the next header, or at the end of the file. A missing section is
        /// appended together with the key. Example: "[A]\nx=1\n[B]" with (A, z, 3) becomes
        /// "[A]\nx=1\nz=3\n[B]\n".
        /// </summary>
        public static bool IniWrite(string filePath, string section, string key, string value)
        {
            try
            {
                // 기존 파일 읽기 (없으면 빈 스트림)
                string raw = File.Exists(filePath) ? File.ReadAllText(filePath) : "";
                // RemoveEmptyEntries drops empty lines, so the rewritten file loses them, and CRLF
                // files come back with \n endings.
                string[] lines = raw.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder sb = new StringBuilder();

                bool foundSection = false;
                bool wroteKey = false;
                bool inSection = false;

                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                    {
                        // Leaving the target section without having met the key, so the pair is
                        // written here, at the end of that section and ahead of the next header.
                        if (inSection && !wroteKey)
                        {
                            sb.Append($"{key}={value}").Append('\n');
                            wroteKey = true;
                        }

                        string cur = trimmed.Substring(1, trimmed.Length - 2);
                        if (string.Equals(cur, section, StringComparison.OrdinalIgnoreCase))
                        {
                            foundSection = true;
                            inSection = true;
                        }
                        else
                        {
                            inSection = false;
                        }

                        // The original line is copied, keeping its spacing; only the comparison
                        // uses the trimmed text.
                        sb.Append(line).Append('\n');
                    }
                    else
                    {
                        if (inSection && !wroteKey)
                        {
                            var idx = trimmed.IndexOf('=');
                            if (idx > 0 && string.Equals(trimmed.Substring(0, idx).Trim(), key, StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append($"{key}={value}").Append('\n');
                                wroteKey = true;
                                // Skipping the copy of the old line replaces the pair instead of
                                // duplicating it, and wroteKey leaves later duplicates untouched.
                                continue;
                            }
                        }
                        sb.Append(line).Append('\n');
                    }
                }

                // The else branch can only be reached when the target section is the last one in
                // the file, because any earlier exit from it already wrote the key.
                if (!foundSection)
                {
                    // 섹션이 없으면 파일 끝에 섹션을 추가하고 키를 추가
                    sb.Append($"[{section}]").Append('\n');
                    sb.Append($"{key}={value}").Append('\n');
                }
                else if (!wroteKey)
                {
                    // 섹션은 있지만 키는 없음
                    sb.Append($"{key}={value}").Append('\n');
                }

                File.WriteAllText(filePath, sb.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies many keys to one section in a single read and write, matching keys ignoring
        /// case. On leaving the target section, every pair not yet written is appended there. An
        /// absent section is appended with all pairs, or with its header alone if keyValues is
        /// empty.
        /// </summary>
        public static bool IniWriteBatch(string filePath, string section, System.Collections.Generic.Dictionary<string, string> keyValues)
        {
            // 개별 IniWrite보다 효율적: 파일을 한 번만 읽고 한 번만 쓴다.
            try
            {
                string raw = File.Exists(filePath) ? File.ReadAllText(filePath) : "";
                string[] lines = raw.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder sb = new StringBuilder();

                bool foundSection = false;
                bool inSection = false;
                // Case-insensitive like the key matching below, so a key replaced in place is not
                // appended a second time.
                var writtenKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                    {
                        // 이전 섹션이 대상이었으면 누락된 키 추가
                        if (inSection)
                        {
                            foreach (var kv in keyValues)
                            {
                                if (!writtenKeys.Contains(kv.Key))
                                {
                                    sb.Append($"{kv.Key}={kv.Value}").Append('\n');
                                    writtenKeys.Add(kv.Key);
                                }
                            }
                        }

                        string cur = trimmed.Substring(1, trimmed.Length - 2);
                        if (string.Equals(cur, section, StringComparison.OrdinalIgnoreCase))
                        {
                            foundSection = true;
                            inSection = true;
                        }
                        else
                        {
                            inSection = false;
                        }

                        sb.Append(line).Append('\n');
                    }
                    else
                    {
                        if (inSection)
                        {
                            var idx = trimmed.IndexOf('=');
                            if (idx > 0)
                            {
                                var keyPart = trimmed.Substring(0, idx).Trim();
                                // 대상 키에 해당하면 새로운 값으로 교체
                                // case-insensitive matching을 사용하므로 원본 대소문자 그대로 사용
                                var matchingKey = keyValues.Keys.FirstOrDefault(k => string.Equals(k, keyPart, StringComparison.OrdinalIgnoreCase));
                                // Unlike IniWrite, writtenKeys is not checked here, so every
                                // matching line in the section gets the new value, including
                                // duplicates and lines under a repeated header.
                                if (matchingKey != null)
                                {
                                    sb.Append($"{matchingKey}={keyValues[matchingKey]}").Append('\n');
                                    writtenKeys.Add(matchingKey);
                                    continue;
                                }
                            }
                        }

                        sb.Append(line).Append('\n');
                    }
                }

                if (!foundSection)
                {
                    sb.Append($"[{section}]").Append('\n');
                    foreach (var kv in keyValues)
                    {
                        sb.Append($"{kv.Key}={kv.Value}").Append('\n');
                    }
                }
                else if (inSection)
                {
                    // 파일 끝까지 처리된 상태에서 섹션이 대상이었다면, 누락된 키 추가
                    foreach (var kv in keyValues)
                    {
                        // This tail runs only when the file ends inside the target section, since
                        // earlier exits already flushed missing keys at the next header.
                        if (!writtenKeys.Contains(kv.Key))
                        {
                            sb.Append($"{kv.Key}={kv.Value}").Append('\n');
                        }
                    }
                }

                File.WriteAllText(filePath, sb.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
    
    public static class SingleInstanceHelper
    {
        private static Mutex? _mutex;

        /// <summary>
        /// 단일 인스턴스 확인. 중복 실행이면 false 반환.
        /// </summary>
        public static bool TryStart(string appName)
        {
            // On other platforms no check is made and every instance may start.
            if (!OperatingSystem.IsWindows()) return true;
            
            // The Global\ prefix places the name in the machine-wide namespace, so instances in
            // different user sessions collide too.
            string mutexName = @"Global\" + appName;
            
            bool createdNew;
            // Only the first process creates the mutex and gets true, while later callers open the
            // existing one and get false. Keeping it in the static field holds the handle for the
            // life of the process, so the name stays taken.
            _mutex = new Mutex(true, mutexName, out createdNew);
            return createdNew;
        }

        public static class Win32Helper
        {
            /// <summary>
            /// Declares the user32 SetForegroundWindow call, which asks Windows to bring the window
            /// with handle hWnd to the front and returns whether it did.
            /// </summary>
            [DllImport("user32.dll")]
            [System.Runtime.Versioning.SupportedOSPlatform("windows")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);
        }
    }
}
