/*
 * Runs an action on the WPF application's UI thread: directly when already on it, otherwise queued
 * asynchronously. Once isExiting is set, or with no Application, actions are dropped silently.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Dorvevik.Shared.UI
{
    public static class SmartDispatcher
    {
        public static bool isExiting = false;

        public static void BeginInvoke(Action action)
        {
            if(!isExiting && Application.Current != null)
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    action();
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
                }
            }
        }
    }
}
