/*
 * Wraps an MFC module state and its current application object behind a managed object, keeping
 * one adapter per module-state pointer in a static dictionary. GetMfcAppAdapter either returns the
 * adapter already stored for that pointer or builds a new one, which writes the given main window
 * handle into the application object. The string overload first gets the pointer by reflection.
 * OnCmdMsg passes a command ID to the application's command routing. Disposing clears that main
 * window handle, nulls the pointer fields and removes the dictionary entry.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace AS.MfcHost
{
    /// <summary>
    /// Mfcアプリケーションを呼び出すクラスです。
    /// </summary>
    public partial class MfcAppAdapter : IDisposable
    {
        private unsafe CMenu* m_pMfcMenu;
        private unsafe AFX_MODULE_STATE* m_MfcModuleState;
        private unsafe CHostApp* m_pHostApp;

        /// <summary>
        /// Dictionary key, equal to the module-state address given at construction; unlike
        /// m_MfcModuleState it is never cleared.
        /// </summary>
        private IntPtr m_Key;
        /// <summary>
        /// GetMfcAppAdapter creates this on first use. Because it holds the adapters, a registered
        /// adapter stays reachable and its finalizer cannot run.
        /// </summary>
        private static System.Collections.Generic.Dictionary<IntPtr, MfcAppAdapter> m_AdapterDictionary = null;

        private unsafe MfcAppAdapter(IntPtr mfcModuleState, IntPtr hMainWnd)
        {
            this.m_Key = mfcModuleState;
            this.m_MfcModuleState = (AFX_MODULE_STATE*)mfcModuleState.ToPointer();
            this.m_pHostApp = this.m_MfcModuleState->m_pCurrentWinApp;
            // Overwrites the application's main window handle; ReleaseUnmanaged later sets it back
            // to zero.
            this.m_pHostApp->m_hMainWnd = hMainWnd;
        }

        ~MfcAppAdapter()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// 指定したコマンドIDのコマンドメッセージを処理します。
        /// </summary>
        /// <param name="nID"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool OnCmdMsg(int nID)
        {

            // If the application reports a non-zero created-view handle, the command is not
            // dispatched and an exception is thrown.
            if (GetCreatedView() != IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "Found not attached veiw. CommandID=" + nID);
            }

            // Routes with notification code 0 and no extra data.
            return this.OnCmdMsg(nID, 0, 0);

        }

        private unsafe IntPtr GetCreatedView()
        {
            return this.m_pHostApp->m_hCreatedView;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool OnCmdMsg(int nID, int nCode, int pExtra)
        {
            return this.m_pHostApp->OnCmdMsg(nID, nCode, (void*)pExtra, null);
        }


        /// <summary>
        /// チャイルドコンテキスト（AFX_MODULE_STATE）のポインタを返す
        /// </summary>
        /// <returns></returns>
        public unsafe IntPtr GetModuleState()
        {
            return new IntPtr(m_MfcModuleState);
        }

        /// <summary>
        /// MfcAppAdapterのインスタンスを生成して返します。
        /// </summary>
        /// <param name="mfcModuleState">指定したDllにあるAFX_MODULE_STATEのアドレスを指定してください。</param>
        /// <param name="hMainWnd"></param>
        /// <returns></returns>
        public static MfcAppAdapter GetMfcAppAdapter(IntPtr mfcModuleState, IntPtr hMainWnd)
        {
            if (m_AdapterDictionary == null)
            {
                m_AdapterDictionary = new System.Collections.Generic.Dictionary<IntPtr, MfcAppAdapter>();
            }

            MfcAppAdapter adp;
            // An existing adapter is returned as it is, so on a repeated call for the same pointer
            // hMainWnd is ignored.
            if (m_AdapterDictionary.ContainsKey(mfcModuleState))
            {
                adp = m_AdapterDictionary[mfcModuleState];
            }
            else
            {
                adp = new MfcAppAdapter(mfcModuleState, hMainWnd);
                m_AdapterDictionary.Add(mfcModuleState, adp);
            }

            return adp;
        }

        /// <summary>
        /// MfcAppAdapterのインスタンスを生成して返します。
        /// </summary>
        /// <param name="assemblyName">参照したアセンブリ名</param>
        /// <param name="rootNamespace">アセンブリのルート名前空間</param>
        /// <param name="hMainWnd">ハンドル</param>
        /// <returns></returns>
        public static MfcAppAdapter GetMfcAppAdapter(string assemblyName, string rootNamespace, IntPtr hMainWnd)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.Load(assemblyName);
            // ModuleState クラスに定義されている GetModuleState() を実行して、内部で保持しているAFX_MODULE_STATEのポインタを取得します。
            IntPtr mfcModuleState = (IntPtr)asm.GetType(rootNamespace + ".ModuleState").GetMethod("GetModuleState").Invoke(null, null);
            return GetMfcAppAdapter(mfcModuleState, hMainWnd);
        }
        /// <summary>
        /// 生成されたウィンドウのハンドルを返します。
        /// </summary>
        /// <returns></returns>
        public unsafe IntPtr GetCreatedWnd()
        {
            return (IntPtr)this.m_pHostApp->m_hCreatedWnd;
        }

        private void UnregisterAndRelease()
        {
            // Removes the entry by the stored key before the pointers are cleared.
            m_AdapterDictionary.Remove(m_Key);
            ReleaseUnmanaged();
        }

        private unsafe void ReleaseUnmanaged()
        {
            // Clears the handle inside the unmanaged object first, while m_pHostApp still points
            // to it.
            this.m_pHostApp->m_hMainWnd = IntPtr.Zero;
            this.m_pHostApp = null;
            this.m_MfcModuleState = null;
        }

        /// <summary>
        /// 作成したMFC用adapterをすべて解放します。
        /// </summary>
        public static void ClearMfcAppAdapterDictionary()
        {
            if (m_AdapterDictionary != null && m_AdapterDictionary.Count > 0)
            {
                // The keys are copied first because each Dispose removes its own entry, and
                // changing the dictionary while enumerating Keys would throw.
                IntPtr[] keys = new IntPtr[m_AdapterDictionary.Count];
                m_AdapterDictionary.Keys.CopyTo(keys, 0);
                for (int i = 0; i < keys.Length; i++)
                {
                    m_AdapterDictionary[keys[i]].Dispose();
                }
                m_AdapterDictionary.Clear();
            }
        }

        /// <summary>
        /// 指定したAFX_MODULE_STATEをもつMFC用adapterを解放します。
        /// </summary>
        public static void ClearMfcAppAdapter(IntPtr mfcModuleState)
        {
            if (m_AdapterDictionary != null && m_AdapterDictionary.ContainsKey(mfcModuleState))
            {
                m_AdapterDictionary[mfcModuleState].Dispose();
                // Dispose(true) has already removed this entry, so this Remove finds nothing.
                m_AdapterDictionary.Remove(mfcModuleState);
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the MfcAppAdapter and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to releases only unmanaged resources.</param>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // 解放済みなら何もしません（同じキーの新しいadapterを登録から外さないため）。
            if (this.GetModuleState() == IntPtr.Zero)
            {
                return;
            }
            // For example, ClearMfcAppAdapter and ClearMfcAppAdapterDictionary both reach this
            // branch through Dispose().
            if (disposing)
            {
                this.UnregisterAndRelease();
            }
            else
            {
                // The finalizer path leaves the dictionary alone. An adapter still in the
                // dictionary is reachable from it, so this branch runs only for an adapter that
                // has already been taken out.
                this.ReleaseUnmanaged();
            }
        }

        /// <summary>
        /// 割り当てられているアンマネージーリソースをすべて解放してメモリを解放します。
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is skipped because the call above has already done its work.
            GC.SuppressFinalize(this);
        }

    }
}
