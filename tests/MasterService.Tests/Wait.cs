using System;
using System.Threading;

public static class Wait
{
    /// <summary>
    /// Polls i_condition each second until it holds or i_seconds have passed; returns the last answer.
    /// </summary>
    public static bool Until(Func<bool> i_condition, int i_seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(i_seconds);
        while (!i_condition() && DateTime.Now < end)
            Thread.Sleep(1000);
        return i_condition();
    }
}
