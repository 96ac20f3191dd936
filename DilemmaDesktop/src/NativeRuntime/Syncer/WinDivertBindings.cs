/*
 * Enumerations for the WinDivert library: the layer to open and flag bits that combine with OR,
 * each a distinct power of two.
 */
using System; using System.ComponentModel; using System.IO; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using Microsoft.Win32.SafeHandles;
namespace DilemmaDesktop.NativeRuntime.Syncer;
internal enum WinDivertLayer:int{Network=0,NetworkForward=1,Flow=2,Socket=3,Reflect=4}
[Flags] internal enum WinDivertFlags:ulong{None=0,Sniff=1,Drop=2,ReceiveOnly=4,SendOnly=8,NoInstall=0x10,Fragments=0x20}
