/*
 * Checks MfcAppAdapter against the MfcApp module's AFX_MODULE_STATE. Adapters are looked up by
 * state address or by assembly and namespace, commands go to the CHostApp, and releasing an
 * adapter takes the main window back. ModuleState allocates its state only on the first call, so
 * every test works on the same CHostApp and the same static window counter. Dispose clears the
 * adapter dictionary after each test.
 */
using System;
using Xunit;

namespace AS.MfcHost.Tests
{
    // One class: the adapters live in one static dictionary, and the stand-in module has one state.
    public unsafe class MfcAppAdapterTests : IDisposable
    {
        private static readonly IntPtr hMainWnd = new IntPtr(0x1234);
        private readonly IntPtr m_State = MfcApp.ModuleState.GetModuleState();

        private CHostApp* App
        {
            // The CHostApp behind the state, whose fields the tests read and set directly.
            get { return ((AFX_MODULE_STATE*)this.m_State)->m_pCurrentWinApp; }
        }

        public void Dispose()
        {
            MfcAppAdapter.ClearMfcAppAdapterDictionary();
        }

        [Fact]
        public void ByAddress_SameStateGivesSameAdapter_AndHandsMainWndToApp()
        {
            MfcAppAdapter adp = MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd);

            // A second lookup with the same state must return the cached instance, not a new one.
            Assert.Same(adp, MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd));
            Assert.Equal(this.m_State, adp.GetModuleState());
            Assert.Equal(hMainWnd, this.App->m_hMainWnd);
        }

        [Fact]
        public void ByAssembly_CallsModuleStateOfRootNamespace()
        {
            MfcAppAdapter adp = MfcAppAdapter.GetMfcAppAdapter("MfcApp", "MfcApp", hMainWnd);

            // Passes only if the lookup by assembly and namespace reached
            // ModuleState.GetModuleState, whose pointer equals m_State.
            Assert.Same(MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd), adp);
        }

        [Fact]
        public void OnCmdMsg_RoutesToApp_AndFileNewCreatesWindow()
        {
            MfcAppAdapter adp = MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd);

            Assert.True(adp.OnCmdMsg(CHostApp.ID_APP_ABOUT));
            // ID 1 matches no case in CHostApp's command map.
            Assert.False(adp.OnCmdMsg(1));
            // ID_FILE_NEW sets m_hCreatedWnd from the static counter, for example 2 then 3.
            // Earlier tests may already have raised it, so the test compares against the value
            // read first.
            IntPtr before = adp.GetCreatedWnd();
            Assert.True(adp.OnCmdMsg(CHostApp.ID_FILE_NEW));
            Assert.NotEqual(IntPtr.Zero, adp.GetCreatedWnd());
            Assert.NotEqual(before, adp.GetCreatedWnd());
        }

        [Fact]
        public void OnCmdMsg_ThrowsWhileAppHoldsNotAttachedView()
        {
            MfcAppAdapter adp = MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd);
            // A nonzero m_hCreatedView marks a view that was created but not attached.
            this.App->m_hCreatedView = new IntPtr(0x5678);
            try
            {
                Assert.Throws<InvalidOperationException>(() => adp.OnCmdMsg(CHostApp.ID_APP_ABOUT));
            }
            finally
            {
                // Resetting the shared CHostApp here keeps later tests from hitting the same
                // throw.
                this.App->m_hCreatedView = IntPtr.Zero;
            }
        }

        [Fact]
        public void EachRelease_TakesMainWndBack_AndStateGetsNewAdapter()
        {
            Action<MfcAppAdapter>[] releases =
            {
                adp => adp.Dispose(),
                adp => MfcAppAdapter.ClearMfcAppAdapter(this.m_State),
                adp => MfcAppAdapter.ClearMfcAppAdapterDictionary(),
            };
            foreach (Action<MfcAppAdapter> release in releases)
            {
                MfcAppAdapter adp = MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd);
                release(adp);

                // Each release form must hand m_hMainWnd back as zero.
                Assert.Equal(IntPtr.Zero, this.App->m_hMainWnd);
                MfcAppAdapter next = MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd);
                Assert.NotSame(adp, next);

                // Disposing the released adapter again leaves the state's new adapter in place.
                adp.Dispose();
                Assert.Same(next, MfcAppAdapter.GetMfcAppAdapter(this.m_State, hMainWnd));
                Assert.Equal(hMainWnd, this.App->m_hMainWnd);
            }
        }
    }
}
