using System;
using System.Windows.Forms;

/// <summary>
/// Runs an action on the thread that owns the control and returns once it has run.
/// </summary>
public static class ControlExtensions
{
    public static void InvokeSafe(this Control control, Action action)
    {
        if (control.InvokeRequired)
        {
            control.Invoke(action);
        }
        else
        {
            action();
        }
    }
}
