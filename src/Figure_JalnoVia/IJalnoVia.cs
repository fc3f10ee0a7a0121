using System;
using System.Runtime.InteropServices;

namespace Figure_JalnoVia
{
    [ComVisible(true), Guid("8C6F32C8-B673-452D-9441-77D1B7C85FA7"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IJalnoVia
    {
        void Initialize(string url, out bool IsSelfRes, out string OperType, out string ResName);
        int DoLogin();
        int GetLoginName(out string LoginName);
        int UploadRes(IntPtr hWnd, bool isPackUpload, string fileID, string fileName, string resName, ref string selectAppType);
        int UpdateRes(string fileID, string fileName);
        int DownloadFromB64(out string storagePath);
        int DownloadNormal(string fileUrl, string storagePath, string md5);
        int GetUpdateInfo(string fileUrl, out string memory);
        void ExitProgram();
        void SetTurnUI(IntPtr wnd);
        bool TurnUiProc();
        void OpenHome();
    }
}
