/*
 * Turns device failure events into one-shot notifications and undoes their device overrides when
 * they clear. FireEvent tracks each event by its ID in currentEventList. The first time an
 * untracked event fires, and only if it is not already failed, it runs FailureHandler for email, a
 * modal shutdown countdown and an external program. The first event wanting LEDs and the first
 * wanting fans then take over all LEDs or all fans. ClearEvent undoes only what that same event
 * instance caused and frees its ID slot, so that ID can notify again.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Class for configuring notifications
    /// </summary>
    public class Notify
    {
        /// <summary>
        /// Resolved through the SharedUIMain instance on every access, so the device list and mail
        /// settings used are those current at the time of the call.
        /// </summary>
        public CommonViewModel CommonVM { get { return SharedUIMain.Inst.CommonVM; } }

        /// <summary>
        /// Store the triggered devices (normally at small number of issues)
        /// </summary>
        private Dictionary<Guid, NotifyViewModel> currentEventList = new Dictionary<Guid, NotifyViewModel>();

        /// <summary>
        /// Tracks when a failure state should is cleared in the UI
        /// </summary>
        private NotifyViewModel lastLEDEvent = null;
        /// <summary>
        /// Each holds the one event instance that owns the LED colour or the fan override. A later
        /// event with the same effect does not replace it, and only clearing this exact instance
        /// restores the devices.
        /// </summary>
        private NotifyViewModel lastMaxFanEvent = null;
        /// <summary>
        /// Replaced by a new countdown each time a shutdown event fires.
        /// </summary>
        private ShutdownViewModel shutdownVM = null;

        public Notify()
        {

        }

        /// <summary>
        /// Clears an 'event' from the tracked events.
        /// Removes all Notify and Failed specific values
        /// </summary>
        /// <param name="evt"></param>
        public void ClearEvent(NotifyViewModel evt)
        {
            // Reset first so that a later FireEvent for this event runs its handlers again.
            evt.FailedState = false;

            // These are reference comparisons. An event restores only the LEDs or fans it took
            // over itself, so clearing an event that found them already taken leaves the override
            // in place.
            if (evt == lastLEDEvent)
            {
                ClearAllLEDs();
                lastLEDEvent = null;
            }

            if (evt == lastMaxFanEvent)
            {
                ClearAllFans();
                lastMaxFanEvent = null;
            }

            NotifyViewModel currentEvent = null;
            if (currentEventList.ContainsKey(evt.ID))
            {
                currentEvent = currentEventList[evt.ID];
            }
            // The slot is emptied only if it holds this same instance, so clearing a different
            // object with the same ID leaves the tracked one alone. The key itself is never
            // removed; it stays with a null value.
            if (currentEvent == evt)
            {
                currentEventList[evt.ID] = null;
            }
        }

        /// <summary>
        /// Handlers run at most once per tracked instance. While a different instance with the same
        /// ID is tracked, this call does nothing, because trackedEvent never equals currentEvent in
        /// that case.
        /// </summary>
        public void FireEvent(NotifyViewModel currentEvent, string sErrMsg)
        {
            //Don't run a notification on the same set of devices
            NotifyViewModel trackedEvent = null;

            if (currentEventList.ContainsKey(currentEvent.ID))
            {
                trackedEvent = currentEventList[currentEvent.ID];
            }
            // Null here covers both an ID never seen and one whose slot ClearEvent emptied.
            if (trackedEvent == null)
            {
                // An event already marked failed is tracked again without repeating email,
                // shutdown or program launch.
                if (!currentEvent.FailedState)
                {
                    //Trigger Event
                    FailureHandler(currentEvent, sErrMsg);
                }

                //Track Event
                if (currentEventList.ContainsKey(currentEvent.ID))
                {
                    // Indexer assignment reuses a key that ClearEvent left with a null value; Add
                    // would throw on that existing key.
                    currentEventList[currentEvent.ID] = currentEvent;
                }
                else
                {
                    currentEventList.Add(currentEvent.ID, currentEvent);
                }
                trackedEvent = currentEvent;

                //Mark as failed until cleared
                currentEvent.FailedState = true;
            }

            // Repeated fires of the tracked instance also reach this point. Such an event can
            // therefore claim the LEDs or fans later, once their previous owner has been cleared.
            if (currentEvent.IsTriggerLEDs && (trackedEvent == currentEvent))
            {
                if (lastLEDEvent == null)
                {
                    lastLEDEvent = currentEvent;
                    TriggerAllLEDs(currentEvent.LEDColor);
                }
                currentEvent.FailedState = true;
            }

            if (currentEvent.IsSetFans && (trackedEvent == currentEvent))
            {
                if (lastMaxFanEvent == null)
                {
                    lastMaxFanEvent = currentEvent;
                    TriggerAllFans();
                }
                currentEvent.FailedState = true;
            }
        }

        /// <summary>
        /// Runs the enabled actions in the order email, shutdown, program. Returns true when the
        /// mail send reported success or when a shutdown or program step ran; later steps only ever
        /// set the result to true.
        /// </summary>
        private bool FailureHandler(NotifyViewModel currentEvent, string sErrMsg)
        {
            string sDescription = "Description";
            // The event ID is passed to GetDeviceVM to get the name used in the mail and in the
            // shutdown dialog.
            string sName = CommonVM.Manager.GetDeviceVM(currentEvent.ID).Name;
            string sEmailAddr = "";
            string sEmailSubj = "";
            string sEmailBody = "";
            DateTime now = DateTime.Now;

            bool didFire = false;

            #region Send Email
            // Mail is sent only when it is enabled, an address is set and mail settings exist;
            // otherwise this step leaves didFire false.
            if (currentEvent.IsSendEmail && currentEvent.EmailAddr != null)
            {
                MailSetup settings = CommonVM.MailSettings;
                if (settings != null)
                {
                    sEmailAddr = currentEvent.EmailAddr;
                    sEmailSubj = sDescription + " - Notification failure notice";
                    sEmailBody = "Time: " + now.ToShortTimeString() + "\n" +
                        "Date: " + now.ToShortDateString() + "\n" +
                        "Test Item: " + sName + "\n" +
                        "System Description: " + sDescription + "\n" +
                        "Description: " + sErrMsg;

                    didFire = CommonVM.Manager.SendEmail(settings, sEmailAddr, sEmailSubj, sEmailBody);
                }
            }
            #endregion Send Email

            #region Shutdown
            if (currentEvent.IsShutdown)
            {
                if (shutdownVM != null)
                {
                    didFire = true; 
                }
                // Each shutdown event starts a fresh countdown with the event's delay, cast to int
                // and so truncated toward zero.
                shutdownVM = new ShutdownViewModel();
                shutdownVM.Name = sName;
                shutdownVM.DelayTime = (int)currentEvent.ShutdownDelay;
                shutdownVM.Start();

                ShutdownView shutdownDlg = new ShutdownView();
                shutdownDlg.DataContext = shutdownVM;
                shutdownVM.RequestClose += (s, e) =>
                {
                    shutdownDlg.Close();
                };
                // ShowDialog blocks until RequestClose closes the window, so FireEvent does not
                // return until the countdown dialog is gone.
                shutdownDlg.ShowDialog();

                didFire = true;
            }
            #endregion Shutdown

            #region Run Program
            // The program starts with an empty argument string. An exception here leaves
            // FailureHandler before FireEvent has tracked the event.
            if (currentEvent.IsRunFile && currentEvent.RunFilePath != null)
            {
                System.Diagnostics.Process.Start(currentEvent.RunFilePath, "");
                didFire = true;
            }
            #endregion Run Program

            return didFire;
        }

        #region Helpers
        /// <summary>
        /// Only objects whose runtime type is exactly LEDDeviceViewModel are overridden; subclasses
        /// are skipped. The 200 ms pause follows every device, LED or not, so ten devices block the
        /// calling thread for about two seconds.
        /// </summary>
        public void TriggerAllLEDs(Color color)
        {
            foreach (var dev in CommonVM.AllDeviceList)
            {
                if (dev.GetType() == typeof(LEDDeviceViewModel))
                {
                    LEDDeviceViewModel led = (LEDDeviceViewModel)dev;
                    led.OverrideMode(LedModeType.Normal);
                    led.OverrideColor(color);
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Walks a copy of the device list, so changes to the list during the pauses do not disturb
        /// the enumeration.
        /// </summary>
        public void ClearAllLEDs()
        {
            foreach (DeviceViewModel dev in CommonVM.AllDeviceList.ToList<DeviceViewModel>())
            {
                if (dev.GetType() == typeof(LEDDeviceViewModel))
                {
                    LEDDeviceViewModel led = (LEDDeviceViewModel)dev;
                    led.RestoreMode();
                    led.RestoreColor();
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Any device whose Type is Fan is cast to RPMDeviceViewModel. The converter returns the
        /// modes that this fan's SubType supports, and the first supported mode is applied in this
        /// order: Maximum, FixedRPM at MaxRPM, FixedPWM at 100, Performance, Balanced. The value -1
        /// is passed for modes that take no value. Example: a fan offering only FixedPWM and
        /// Balanced gets FixedPWM at 100. A fan supporting none of the five is left as it is.
        /// </summary>
        public void TriggerAllFans()
        {
            foreach (DeviceViewModel dev in CommonVM.AllDeviceList.ToList<DeviceViewModel>())
            {
                if (dev.Type == DeviceType.Fan)
                {
                    RPMDeviceViewModel fan = (RPMDeviceViewModel)dev;
                    object[] convertValues = { Enum.GetValues(typeof(FanModeType)), dev.SubType };
                    FanModeType[] modes = new FanModeConverter().Convert(convertValues, null, null, null) as FanModeType[];

                    //Order in which we prefer to set
                    if (Array.Exists(modes, element => element == FanModeType.Maximum))
                    {
                        fan.OverrideMode(FanModeType.Maximum, -1);
                    }
                    else if (Array.Exists(modes, element => element == FanModeType.FixedRPM))
                    {
                        fan.OverrideMode(FanModeType.FixedRPM, fan.MaxRPM);
                    }
                    else if (Array.Exists(modes, element => element == FanModeType.FixedPWM))
                    {
                        fan.OverrideMode(FanModeType.FixedPWM, 100);
                    }
                    else if (Array.Exists(modes, element => element == FanModeType.Performance))
                    {
                        fan.OverrideMode(FanModeType.Performance, -1);
                    }
                    else if (Array.Exists(modes, element => element == FanModeType.Balanced))
                    {
                        fan.OverrideMode(FanModeType.Balanced, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Calls RestoreMode on every fan, whether or not TriggerAllFans changed its mode.
        /// </summary>
        public void ClearAllFans()
        {
            foreach (DeviceViewModel dev in CommonVM.AllDeviceList)
            {
                if (dev.Type == DeviceType.Fan)
                {
                    RPMDeviceViewModel fan = (RPMDeviceViewModel)dev;
                    fan.RestoreMode();
                }
            }
        }
        #endregion Helpers
    }
}
