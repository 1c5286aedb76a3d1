/*
 * View model holding observable collections of terminal groups, each group a list of driver
 * entries with a terminal name and location id; an ObservableCollection raises change
 * notifications when groups are added or removed.
 */
using TaldeNo.Model;
using TaldeNo.Model.Shared;
using TaldeNo.Services;
using TaldeNo.Views;
using Prism.Navigation;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

namespace TaldeNo.ViewModel
{
    /// <summary>
    /// GetViewTerminalFunctionalityGroup returns the same instance as
    /// ViewTerminalFunctionalityGroup, and none of the collections is created here, so each stays
    /// null until assigned.
    /// </summary>
    public class DriverViewModel : ObservableObject
    {   
        // /////////////////////////// Group Collection code ///////////////////////////        

              
        // Group collection for ViewTerminalFunctionalityGroup
        public ObservableCollection<EnumerableViewTerminalFunctionalityGroup> ViewTerminalFunctionalityGroup { get; set; }

        // Collection for ViewTerminalFunctionalityGroup
        public ObservableCollection<EnumerableViewTerminalFunctionalityGroup> GetViewTerminalFunctionalityGroup { get => ViewTerminalFunctionalityGroup; }

        // Delete ViewTerminalFunctionalityGroup
        public ObservableCollection<EnumerableViewTerminalFunctionalityGroup> DeleteViewTerminalFunctionalityGroup { get; set; }

        // Insert ViewTerminalFunctionalityGroup
        public ObservableCollection<EnumerableViewTerminalFunctionalityGroup> InsertViewTerminalFunctionalityGroup { get; set; }
    }
}
