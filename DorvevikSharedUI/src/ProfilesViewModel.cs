/*
 * Represents one selectable profile in a UI list, with change notifications for its name and
 * selection state. A lazily built command hands a profile to CheckedProfile, which sets or clears
 * the shared CommonViewModel's CurrentProfile through SharedUIMain.Inst. Equality and hashing
 * depend only on ProfileName.
 */
using System;
using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    public class ProfilesViewModel : ViewModelBase
    {
        private bool isSelected;

        private string profileName;

        public string ProfileName
        {
            //a friendly name for the profile for display in the UI using this property
            get { return this.profileName; }
            set
            {
                // Notification is raised only on a real change, so setting the same name again
                // does not refresh bindings.
                if (this.profileName != value)
                {
                    this.profileName = value;
                    OnPropertyChanged("ProfileName");
                }
            }
        }
        public string ProfilePath { set; get; }



        /// <summary>
        /// Looked up on every access rather than stored, so it always reflects the current
        /// SharedUIMain.Inst.
        /// </summary>
        public CommonViewModel CommonVM => SharedUIMain.Inst.CommonVM;
        
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }



        private RelayCommand checkedProfileCommand;
        public RelayCommand CheckedProfileCommand
        {
            get
            {
                if (this.checkedProfileCommand == null)
                {
                    // Created once on first read; the command parameter is cast to
                    // ProfilesViewModel, so any other parameter type throws before CheckedProfile
                    // runs.
                    this.checkedProfileCommand = new RelayCommand((param) => this.CheckedProfile((ProfilesViewModel)param));
                }
                return this.checkedProfileCommand;
            }
        }


        //update the current profile in CommonVM
        public void CheckedProfile(ProfilesViewModel prof)
        {
            try
            {
                if (prof.IsSelected)
                {
                    this.CommonVM.CurrentProfile = prof;
                }
                else if (this.CommonVM.CurrentProfile == prof)
                {
                    // Unticking clears the current profile only when it is the one unticked.
                    this.CommonVM.CurrentProfile = null;
                }
            }
            catch (Exception ex)
            {
                // A null profile fails at prof.IsSelected inside the try, and that failure is
                // logged here rather than rethrown.
                SharedUIMain.Logging(ex.ToString());
            }
        }

        public override bool Equals(object obj)
        {
            // The exact type check means a subclass instance never equals a ProfilesViewModel,
            // even with the same name.
            if (obj == null || obj.GetType() != typeof(ProfilesViewModel))
            {
                return false;
            }
            else
            {
                if (this.ProfileName == ((ProfilesViewModel)obj).ProfileName)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

        }

        public override int GetHashCode()
        {
            // A null name hashes to 0, so equal names always give equal hashes, matching Equals.
            return this.ProfileName == null ? 0 : this.ProfileName.GetHashCode();
        }
    }
}
