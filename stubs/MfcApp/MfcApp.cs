// Stand-in for MFC and a hosted MFC module, which are native Windows code that can't run here:
// the native types that MfcAppAdapter points at, laid out in unmanaged memory, and a module whose
// ModuleState hands out its AFX_MODULE_STATE. Not MFC itself.
using System;
using System.Runtime.InteropServices;

public struct CMenu
{
}

public unsafe struct AFX_MODULE_STATE
{
    /// <summary>
    /// This stub declares only m_pCurrentWinApp; MFC's AFX_MODULE_STATE holds many more members.
    /// </summary>
    public CHostApp* m_pCurrentWinApp;
}

[StructLayout(LayoutKind.Explicit)]
public unsafe struct CHostApp
{
    public const int CN_COMMAND = 0;
    public const int ID_FILE_NEW = 0xE100;
    public const int ID_APP_ABOUT = 0xE140;

    private static int s_nLastWnd;

    [FieldOffset(0x20)] public IntPtr m_hMainWnd;
    // 作成されたがアタッチされていないビュー（なければ 0）
    [FieldOffset(0x28)] public IntPtr m_hCreatedView;
    // 作成されたウィンドウ
    [FieldOffset(0xd0)] public int m_hCreatedWnd;

    // コマンドマップ: ID_FILE_NEW と ID_APP_ABOUT の CN_COMMAND を処理します。
    public bool OnCmdMsg(int nID, int nCode, void* pExtra, void* pHandlerInfo)
    {
        if (nCode != CN_COMMAND)
        {
            return false;
        }

        switch (nID)
        {
            case ID_FILE_NEW:
                this.m_hCreatedWnd = ++s_nLastWnd;
                return true;
            case ID_APP_ABOUT:
                return true;
            default:
                return false;
        }
    }
}

namespace MfcApp
{
    public static class ModuleState
    {
        private static IntPtr s_pModuleState;

        // 初回にモジュールの状態とアプリケーションを割り当て、以後も同じ AFX_MODULE_STATE のポインタを返します。
        public static unsafe IntPtr GetModuleState()
        {
            if (s_pModuleState == IntPtr.Zero)
            {
                CHostApp* pApp = (CHostApp*)Marshal.AllocHGlobal(sizeof(CHostApp));
                *pApp = default(CHostApp);
                AFX_MODULE_STATE* pState = (AFX_MODULE_STATE*)Marshal.AllocHGlobal(sizeof(AFX_MODULE_STATE));
                pState->m_pCurrentWinApp = pApp;
                s_pModuleState = (IntPtr)pState;
            }
            return s_pModuleState;
        }
    }
}
