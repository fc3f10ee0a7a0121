/*
 * Holds the login session fields and shares them between processes through a named,
 * page-file-backed Windows file mapping. InitMemoryFile must run first: it creates or opens the
 * mapping, maps a view into m_pwData, and reports whether the block already existed. Save
 * serializes person_id, token and person_name as XML and copies them into the view as UTF-16
 * characters. Read parses that XML back into the same fields. ExitPrograme releases the view and
 * handle, and TurnUIProc reports on the mapping state together with TurnUIWnd.
 */
using System.Runtime.InteropServices;
using System.Xml;
using System;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [ComVisible(false)]
    public partial class DsCookie
    {
        public string server = "http://www.figurecloud.example";
        public string person_id = "";
        /// <summary>
        /// identity_id is never written to or read from shared memory, so each process keeps its
        /// own value.
        /// </summary>
        public string identity_id = "5";
        public string token = "";
        public string person_name = "";
        /// <summary>
        /// Set through SetTurnUI; TurnUIProc returns true only while this is zero and the mapping
        /// is live.
        /// </summary>
        public IntPtr TurnUIWnd = IntPtr.Zero;

        public string WebCookie
        {
            get
            {
                // Only person_name goes through URLEncode; the other three values are inserted as
                // they are, separated by semicolons.
                return string.Format("person_id={0};person_name={1};identity_id={2};token={3}", person_id, UrlCode.URLEncode(person_name), identity_id, token);
            }
        }

        private IntPtr m_hSharedMemoryFile = IntPtr.Zero;
        /// <summary>
        /// Base address of the mapped view; it stays zero until InitMemoryFile succeeds, and Read
        /// and Save both depend on it.
        /// </summary>
        private IntPtr m_pwData = IntPtr.Zero;
        private bool m_bAlreadyExist = false;
        private bool m_bInit = false;
        private Int64 m_MemSize = 0;
        /// <summary>
        /// An unprefixed name lives in the session namespace, so processes in the same session that
        /// use this name see the same memory.
        /// </summary>
        private string m_MemShareName = "DsFigureShare";
        
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, IntPtr lParam);

        public void Read()
        {
            // PtrToStringUni stops at the first null character. A new page-file mapping is
            // zero-filled, so after one Save the string ends right after the XML.
            string XMLStr = Marshal.PtrToStringUni(m_pwData);
            XmlDocument doc = new XmlDocument();
            // LoadXml throws an XmlException if the view does not hold well-formed XML.
            doc.LoadXml(XMLStr);
            // Index [0] gives null if the element is missing, which causes a
            // NullReferenceException on InnerText. The block must therefore hold XML shaped like
            // ToXmlString's output.
            person_id = doc.GetElementsByTagName("Person_ID")[0].InnerText;
            token = doc.GetElementsByTagName("Token")[0].InnerText;
            person_name = doc.GetElementsByTagName("Person_Name")[0].InnerText;
        }

        /// <summary>
        /// Produces
        /// &lt;DsFigureCookie&gt;&lt;Person_ID&gt;…&lt;/Person_ID&gt;&lt;Token&gt;…&lt;/Token&gt;&lt;Person_Name&gt;…&lt;/Person_Name&gt;&lt;/DsFigureCookie&gt;.
        /// InnerText escapes characters such as &lt; and &amp;, so Read gets the values back
        /// unchanged.
        /// </summary>
        string ToXmlString()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<DsFigureCookie/>");

            // The literal has no XML declaration, so FirstChild is the root element.
            XmlNode root = doc.FirstChild;

            XmlNode node = doc.CreateElement("Person_ID");
            node.InnerText = person_id;
            root.AppendChild(node);

            node = doc.CreateElement("Token");
            node.InnerText = token;
            root.AppendChild(node);

            node = doc.CreateElement("Person_Name");
            node.InnerText = person_name;
            root.AppendChild(node);

            return doc.OuterXml;
        }

        public void Save()
        {
            string DataStr = ToXmlString();
            char[] DataChar = DataStr.ToCharArray();
            // Marshal.Copy writes 2 bytes per char, which matches PtrToStringUni. The 98304-byte
            // view holds at most 49152 chars, and the copy does no bounds check against it. No
            // terminator is written.
            Marshal.Copy(DataChar, 0, m_pwData, DataChar.Length);
        }

        private const int ERROR_ALREADY_EXISTS = 183;
        private const int FILE_MAP_COPY = 0x1;
        private const int FILE_MAP_WRITE = 0x2;
        private const int FILE_MAP_READ = 0x4;
        private const int FILE_MAP_ALL_ACCESS = 0x6;
        private const int PAGE_READONLY = 0x02;
        private const int PAGE_READWRITE = 0x04;
        private const int PAGE_WRITECOPY = 0x08;
        private const int PAGE_EXECUTE = 0x10;
        private const int PAGE_EXECUTE_READ = 0x20;
        private const int PAGE_EXECUTE_READWRITE = 0x40;
        private const int SEC_COMMIT = 0x8000000;
        private const int SEC_IMAGE = 0x1000000;
        private const int SEC_NOCACHE = 0x10000000;
        private const int SEC_RESERVE = 0x4000000;
        /// <summary>
        /// Passing -1 as the file handle makes the mapping backed by the paging file instead of a
        /// disk file.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read this call's error code below.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFileMapping(int hFile, IntPtr lpAttributes, UInt32 flProtect, UInt32 dwMaxSizeHi, UInt32 dwMaxSizeLow, string lpName);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenFileMapping(int dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,string lpName);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMapping, UInt32 dwDesiredAccess, UInt32 dwFileOffsetHigh, UInt32 dwFileOffsetLow, UInt32 dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool UnmapViewOfFile(IntPtr pvBaseAddress);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32")]
        public static extern int GetLastError();

        public int InitMemoryFile()
        {
            // 98304 bytes is 96 KiB, or 49152 UTF-16 characters.
            m_MemSize = 98304;

            // If a mapping with this name already exists, Windows opens it and returns a valid
            // handle instead of failing.
            m_hSharedMemoryFile = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, 
                PAGE_READWRITE, 
                0, (UInt32)m_MemSize, 
                m_MemShareName );
            if (m_hSharedMemoryFile == IntPtr.Zero)
            {
                m_bAlreadyExist = false;
                m_bInit = false;

                return (int)TDSCookieFileState.GetMemoryFileHandleFailed;
            }    
            else
            {
                // This must be read straight after CreateFileMapping, before any other API call
                // can overwrite the last error.
                if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
                {
                    m_bAlreadyExist = true;
                }
                else
                {
                    m_bAlreadyExist = false;
                }

                // FILE_MAP_WRITE gives read and write access, which both Read and Save need. The
                // view covers the whole block from offset 0.
                m_pwData = MapViewOfFile(m_hSharedMemoryFile, 
                    FILE_MAP_WRITE, 
                    0, 0, (UInt32)m_MemSize);
                if (m_pwData == IntPtr.Zero)
                {
                    m_bInit = false;
                    // The view failed, so the handle is closed here and this call keeps no
                    // resources.
                    CloseHandle(m_hSharedMemoryFile);

                    return (int)TDSCookieFileState.MapMemoryFileHandleFailed;
                }
                else
                {
                    m_bInit = true;
                    if (!m_bAlreadyExist)// 第一次创建 
                    {
                        return (int)TDSCookieFileState.CookieSharedMemoryNotExist;
                    }
                    else
                    {

                        return (int)TDSCookieFileState.CookieSharedMemoryAlreadyExist;
                    }
                }
            }
        }

        public void ExitPrograme()
        {
            // m_bInit is true only when both the handle and the view were obtained.
            if (m_bInit)
            {
                UnmapViewOfFile(m_pwData);
                CloseHandle(m_hSharedMemoryFile);
            }
        }

        public void SetTurnUI(IntPtr wnd)
        {
            TurnUIWnd = wnd;
        }

        public bool TurnUIProc()
        {
            // TurnUIProc returns false whenever the mapping is not live, whatever TurnUIWnd holds.
            if (m_bInit)
            {
                if (TurnUIWnd == IntPtr.Zero)
                    return true;
                else
                    return false;
            }
            else return false;
        }
    }
}
