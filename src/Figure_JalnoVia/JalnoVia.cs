/*
 * Exposes a COM-visible object through which a host program drives login, upload, download and
 * update steps. Initialize must run first because it creates the static DsCookie that every other
 * method uses. Most methods then call initCookie, which maps the named shared memory block. If
 * another instance has already filled that block, the method reads the session from it. Otherwise
 * it seeds the block with this cookie's current values. Return codes differ by method: the dialog
 * methods return 0 on success and 255 on cancel, while the plain download and update calls return
 * 1 on success and 0 on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Figure_JalnoVia.SELTERIO.FigureCloud;

namespace Figure_JalnoVia
{
    [ComVisible(true), ProgId("JalnoViaLib.SupportClass"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("29EB3DA8-A71B-4538-8269-6580AEB07093")]
    [System.Runtime.InteropServices.ComDefaultInterface(typeof(IJalnoVia))]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(IJalnoVia))]
    public class JalnoVia : IJalnoVia
    {
        /// <summary>
        /// Static, so every instance of this class shares one session; it stays null until
        /// Initialize runs.
        /// </summary>
        public static DsCookie cookie;
        [DllImport("user32.dll")]
        public static extern int SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        public JalnoVia()
        {
        }

        public void Initialize(string url, out bool IsSelfRes, out string OperType, out string ResName)
        {
            // An out parameter must be assigned on every path, so it gets a value before the calls
            // below.
            IsSelfRes = false;
            ProtocolCmdLine.Init();
            ProtocolURL.Reg();
            cookie = new DsCookie();
            AppConfig.Parse(url);

            // These values are read only after Init and AppConfig.Parse(url) have run.
            IsSelfRes = ProtocolCmdLine.IsSelfRes;
            OperType = ProtocolCmdLine.opInfo.type;
            ResName = ProtocolCmdLine.opInfo.resourcename;

            // CreateDirectory also creates any missing parent folders.
            if (!System.IO.Directory.Exists(Program.tempPath))
            {
                System.IO.Directory.CreateDirectory(Program.tempPath);
            }
            
        }

        /// <summary>
        /// Returns initCookie's failure code unchanged, 255 if the login dialog is cancelled, and 0
        /// if a token already exists or the dialog returns OK.
        /// </summary>
        public int DoLogin()
        {
            int RET = initCookie();
            // This runs before the failure check, so TurnUIWnd is cleared even when mapping fails;
            // TurnUiProc then depends only on whether the mapping is live.
            cookie.TurnUIWnd = IntPtr.Zero;
            if (RET != 1)
                return RET;
                       
            // The token is empty when the shared block was just created and seeded from a fresh
            // DsCookie.
            if (cookie.token == "")
            {
                FormLogin dlg = new FormLogin();
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return 255;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads only the cached field and does not touch shared memory, so it reflects the last
        /// Read or login.
        /// </summary>
        public int GetLoginName(out string LoginName)
        {
            LoginName = cookie.person_name;
            return 0;
        }

        public int UploadRes(IntPtr hWnd, bool isPackUpload, string fileID, string fileName, string resName, ref string selectAppType)
        {
            int RET = initCookie();
            if (RET != 1)
            {
                return RET;
            }

            // isPackUpload goes to the form's constructor, so it is fixed before the properties
            // below are set.
            FormUpload dlg = new FormUpload(isPackUpload);

            dlg.CurFileId = fileID;
            dlg.UploadFile = fileName;
            dlg.ResName = resName;
            dlg.SelectAppType = selectAppType;
            
            // Control.FromHandle returns null when hWnd is not a WinForms control in this process,
            // and then the dialog has no explicit owner.
            if(dlg.ShowDialog(Control.FromHandle(hWnd)) == DialogResult.OK)
            {
                // selectAppType is written back only on OK; on cancel the caller keeps its
                // original value.
                selectAppType = dlg.SelectAppType;

                return 0;
            }
            else return 255;
        }

        /// <summary>
        /// Skips initCookie and returns 1 when WriteFile succeeds, which is the reverse of the
        /// dialog methods' convention.
        /// </summary>
        public int UpdateRes(string fileID, string fileName)
        {
            Upload_Aliyun.CurFileId = fileID;
            if (Upload_Aliyun.WriteFile(fileName, ".gf", true))
            {
                Upload_Aliyun.WriteData();
                return 1;
            }else return 0;
        }

        public int DownloadFromB64(out string storagePath)
        {
            int RET = initCookie();
            if (RET != 1)
            {
                // The out parameter must still be assigned on the failure path.
                storagePath = "";
                return RET;
            }

            Download.Excute(out storagePath);
            return 0;
        }

        public int DownloadNormal(string fileUrl, string storagePath, string md5)
        {
            bool ret=Download.ExcuteNormal(fileUrl,storagePath,md5);

            return ret ? 1 : 0;
        }

        public int GetUpdateInfo(string fileUrl, out string memory)
        {
            bool ret = Download.GetUpdateInfo(fileUrl, out memory);
            return ret ? 1 : 0;
        }

        /// <summary>
        /// This unmaps the view only if InitMemoryFile succeeded.
        /// </summary>
        public void ExitProgram()
        {
            cookie.ExitPrograme();
        }

        public void SetTurnUI(IntPtr wnd)
        {
            cookie.SetTurnUI(wnd);
        }

        public bool TurnUiProc()
        {
            return cookie.TurnUIProc();
        }

        /// <summary>
        /// Opens cookie.server in the default handler.
        /// </summary>
        public void OpenHome()
        {
            // Mono's shell-execute of a URL never reaches xdg-open (6.8), so it is asked directly there.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start("xdg-open", cookie.server);
            else
                System.Diagnostics.Process.Start(cookie.server);
        }

        /// <summary>
        /// Returns the mapping failure code as is. Otherwise it syncs the cookie with shared memory
        /// and returns 1, which callers treat as "ready". InitMemoryFile returns only the four
        /// states handled here.
        /// </summary>
        private int initCookie()
        {
            int RET = cookie.InitMemoryFile();
            switch (RET)
            {
                case (int)DsCookie.TDSCookieFileState.GetMemoryFileHandleFailed:
                case (int)DsCookie.TDSCookieFileState.MapMemoryFileHandleFailed:
                    return RET;

                case (int)DsCookie.TDSCookieFileState.CookieSharedMemoryAlreadyExist:
                    // The block already exists, so the session stored there is loaded into the
                    // cookie fields.
                    cookie.Read();
                    break;

                case (int)DsCookie.TDSCookieFileState.CookieSharedMemoryNotExist:
                    // The block is new, so it is filled with this cookie's fields, an empty token
                    // on first use.
                    cookie.Save();
                    break;
            }
            return 1;
        }
    }
}
