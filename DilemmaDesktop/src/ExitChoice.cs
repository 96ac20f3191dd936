using System.Windows; namespace DilemmaDesktop; public enum ExitChoice{Cancel,StopAndExit,LeaveRunning}
