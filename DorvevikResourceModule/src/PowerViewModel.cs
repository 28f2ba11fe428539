/*
 * Sorts the shared CommonVM.PowerList into five filtered views for the power panels and chooses
 * between OCP and multirail display. The first UpdateDataUIEvent whose data holds a DisableOCP
 * parameter becomes CommonVM.PowerDevice and sets the OCP mode on the view. On UpdateModuleEvent,
 * once PowerDevice exists, the mode is chosen once from whether that parameter exists and is
 * re-applied when ResetToDefaults equals 1234. Every view is then refreshed, so the filters see
 * the current isJoyce value and device names.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows;

using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using Dorvevik.Shared.UI;

using Dorvevik.Shared;

namespace Dorvevik.ResourceModule
{
    public class PowerViewModel : ViewModelBase,
        IHandle<UpdateModuleEvent>,
        IHandle<UpdateDataUIEvent>

    {
        #region Fields

        /// <summary>
        /// Only VoltPanelView gets this sort, ordering by each item's Order property ascending; the
        /// other views keep PowerList order.
        /// </summary>
        SortDescription sortDesc = new SortDescription("Order", System.ComponentModel.ListSortDirection.Ascending);

        PowerView powerView = null;

        /// <summary>
        /// Stays null until the first UpdateModuleEvent that finds PowerDevice set while ShowOCP is
        /// Hidden and ShowMultirail Collapsed. It then records whether PowerDevice had a DisableOCP
        /// parameter (true) or not (false).
        /// </summary>
        bool? isJoyce = null;

        #endregion

        #region Constructor

        public PowerViewModel(PowerView powerView)
        {
            // All five views wrap the same PowerList, so every item is tested by every filter and
            // each view shows only the items its own filter passes.
            PowerPanelView = new CollectionViewSource() { Source = CommonVM.PowerList }.View;
            PowerPanelView.Filter = PowerPanelFilter;

            VoltPanelView = new CollectionViewSource() { Source = CommonVM.PowerList }.View;
            VoltPanelView.Filter = VoltPanelFilter;
            VoltPanelView.SortDescriptions.Add(sortDesc);

            OCPEvenPanelView = new CollectionViewSource() { Source = CommonVM.PowerList }.View;
            OCPEvenPanelView.Filter = OCPEvenPanelFilter;

            OCPOddPanelView = new CollectionViewSource() { Source = CommonVM.PowerList }.View;
            OCPOddPanelView.Filter = OCPOddPanelFilter;

            OCPMidPanelView = new CollectionViewSource() { Source = CommonVM.PowerList }.View;
            OCPMidPanelView.Filter = OCPMidPanelFilter;

            SharedUIMain.EventAggr.Subscribe(this);

            this.powerView = powerView;
        }

        #endregion

        #region Properties

        public CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }

        public ICollectionView PowerPanelView
        {
            get;
            private set;
        }

        public ICollectionView VoltPanelView
        {
            get;
            private set;
        }

        public ICollectionView OCPEvenPanelView
        {
            get;
            private set;
        }

        public ICollectionView OCPOddPanelView
        {
            get;
            private set;
        }

        public ICollectionView OCPMidPanelView
        {
            get;
            private set;
        }

        #endregion

        #region Methods

        bool PowerPanelFilter(object item)
        {
            PowerItemViewModel powerVM = item as PowerItemViewModel;
            if (powerVM.PowerType == PowerType.Power)
            {
                return true;
            }
            return false;
        }

        bool VoltPanelFilter(object item)
        {
            PowerItemViewModel powerVM = item as PowerItemViewModel;
            // While isJoyce is null, isJoyce == false is false, so Main entries stay out of the
            // volt panel until the mode is known to be false; Aux entries always pass.
            if (powerVM.PowerType == PowerType.Aux ||
               (powerVM.PowerType == PowerType.Main &&
                isJoyce == false))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 1 to 3 from the number ending the device name. It returns 0 when the item is not
        /// a PowerType.OCP entry with a device, or when the name does not end in a number. For
        /// example, a name ending in 4 gives 1 + 4 % 3 = 2, while one ending in -1 gives 0 and so
        /// appears in no panel.
        /// </summary>
        int OCPPanelIndex(object item)
        {
            PowerItemViewModel powerVM = item as PowerItemViewModel;
            if (powerVM != null &&
                powerVM.PowerType == PowerType.OCP &&
                powerVM.Device != null)
            {
                string[] nameWords = powerVM.Device.Name.Split(' ');
                string strPanel = nameWords[nameWords.Length - 1];
                int iPanel = 0;
                if (int.TryParse(strPanel, out iPanel))
                {
                    return 1 + (iPanel % 3);
                }
            }
            return 0;
        }

        /// <summary>
        /// Device names ending in 3, 6 or 9 give index 1 and land here; names ending in 5 give 3
        /// and go to OCPMidPanelView.
        /// </summary>
        bool OCPEvenPanelFilter(object item)
        {
            return OCPPanelIndex(item) == 1;
        }
        bool OCPOddPanelFilter(object item)
        {
            return OCPPanelIndex(item) == 2;
        }
        bool OCPMidPanelFilter(object item)
        {
            return OCPPanelIndex(item) == 3;
        }

        #endregion

        #region IHandle Implementation

        public void Handle(UpdateDataUIEvent message)
        {
            // Get OCP enable/disable flag from first update.

            Dorvevik.Shared.UI.SmartDispatcher.BeginInvoke(() =>
            {
                // The PowerDevice null check runs inside the queued action, so among several
                // queued updates only the first carrying DisableOCP is stored and later ones
                // change nothing.
                Model data = message.Data;
                if (data != null &&
                    data.Parameter.ContainsKey("DisableOCP") &&
                    CommonVM.PowerDevice == null)
                {
                    CommonVM.PowerDevice = data;
                    // OcpMode_Set gets true only when DisableOCP equals TextObject 2; any other
                    // value passes false.
                    powerView.OcpMode_Set(data.Parameter["DisableOCP"] == (Dorvevik.Shared.TextObject)2);
                }
            });
        }

        public void Handle(UpdateModuleEvent message)
        {
            if (CommonVM.PowerDevice != null)
            {
                // Hidden plus Collapsed marks the mode as not yet chosen. Each branch below makes
                // one of the two Visible, so this block is skipped on later events unless both are
                // set back to Hidden and Collapsed.
                if (CommonVM.ShowOCP == Visibility.Hidden && CommonVM.ShowMultirail == Visibility.Collapsed)
                {
                    // Should only occur once per project session.
                    if (CommonVM.PowerDevice.Parameter.ContainsKey("DisableOCP") == false)
                    {
                        isJoyce = false;
                        CommonVM.ShowOCP = Visibility.Visible;
                        CommonVM.ShowMultirail = Visibility.Collapsed;
                    }
                    else
                    {
                        isJoyce = true;
                        powerView.OcpMode_Set(CommonVM.PowerDevice.Parameter["DisableOCP"] == (Dorvevik.Shared.TextObject)2);
                        CommonVM.ShowOCP = Visibility.Hidden;
                        CommonVM.ShowMultirail = Visibility.Visible;
                    }
                }
                else if (CommonVM.PowerDevice.Parameter.ContainsKey("ResetToDefaults") &&
                         CommonVM.PowerDevice.Parameter["ResetToDefaults"] == (Dorvevik.Shared.TextObject)1234 &&
                         isJoyce != null)
                {
                    if (isJoyce == true)
                    {
                        powerView.OcpMode_Set(CommonVM.PowerDevice.Parameter["DisableOCP"] == (Dorvevik.Shared.TextObject)2);
                        CommonVM.ShowOCP = Visibility.Hidden;
                        CommonVM.ShowMultirail = Visibility.Visible;
                    }
                    else
                    {
                        CommonVM.ShowOCP = Visibility.Visible;
                        CommonVM.ShowMultirail = Visibility.Collapsed;
                    }
                }
            }

            // Refreshes run on every event, whether or not PowerDevice is set, so the filters
            // re-run against the current isJoyce value and device names.
            PowerPanelView.Refresh();
            VoltPanelView.Refresh();
            OCPEvenPanelView.Refresh();
            OCPOddPanelView.Refresh();
            OCPMidPanelView.Refresh();
        }

        #endregion
    }
}
