/*
 * Sends each argument, as a command ID, to the MfcApp module's adapter, printing the module state,
 * each result and the created window.
 */
using System;
using AS.MfcHost;

// MfcApp モジュールのアダプターを取得し、引数の各コマンドID（10進数）を送ります。
MfcAppAdapter adapter = MfcAppAdapter.GetMfcAppAdapter("MfcApp", "MfcApp", new IntPtr(0x10010));
Console.WriteLine("module state: 0x" + adapter.GetModuleState().ToString("X"));

foreach (string arg in args)
{
    // int.Parse throws FormatException on a non-decimal argument, which ends the run.
    int nID = int.Parse(arg);
    Console.WriteLine(nID + ": " + (adapter.OnCmdMsg(nID) ? "handled" : "not handled"));
}

Console.WriteLine("created window: 0x" + adapter.GetCreatedWnd().ToString("X"));
MfcAppAdapter.ClearMfcAppAdapterDictionary();
