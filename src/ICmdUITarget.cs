/*
 * Declares write-only UI state for a command target: enabled, checked, radio-check and text.
 */
namespace AS.MfcHost
{
    public interface ICmdUITarget
    {
        /// <summary>
        /// U1 marshaling passes each bool setter argument as one byte.
        /// </summary>
        bool Enabled { [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] set; }
        string Text { set; }
        bool Checked { [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] set; }
        bool RadioCheck { [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] set; }
    }
}
