using System.Collections.Generic;

namespace TaldeNo.Model.Shared
{
    // Class inheriting List<ViewTerminalFunctionality>
    public class EnumerableViewTerminalFunctionalityList : List<ViewTerminalFunctionality>
    {
    }
    // Class inheriting EnumerableViewTerminalFunctionalityList
    public class EnumerableViewTerminalFunctionalityGroup : EnumerableViewTerminalFunctionalityList
    {
        // name
        public string TerminalName { get; set; }

        // id
        public int? LocationId { get; set; }
    }
    

    /// <summary>
    /// Each setter raises PropertyChanged even when the value is unchanged, so bound labels refresh
    /// whenever a property is set after the item joins a group.
    /// </summary>
    public class ViewTerminalFunctionality : ObservableObject
    {
        /// <summary>
        /// All four fields start null until the page fills them. The page always sets both terminal
        /// infos, using "-" when a terminal is missing.
        /// </summary>
        private string? _driverName;
        private string? _statusDesc;
        private string? _locatedTerminalInfo;
        private string? _destinationTerminalInfo;

        // ////////////////////// Driver details //////////////////////            

        // Property for driver name
        public string? DriverName { get => _driverName; set { _driverName = value; OnPropertyChanged(nameof(DriverName)); } }


        // Property for driver status
        public string? StatusDesc { get => _statusDesc; set { _statusDesc = value; OnPropertyChanged(nameof(StatusDesc)); } }


        // ////////////////////// Terminal details //////////////////////
        

        // Property for located terminal name and barcode concatenated
        public string? LocatedTerminalInfo { get => _locatedTerminalInfo; set { _locatedTerminalInfo = value; OnPropertyChanged(nameof(LocatedTerminalInfo)); } }


        // Property for destination terminal name and barcode concatenated
        public string? DestinationTerminalInfo { get => _destinationTerminalInfo; set { _destinationTerminalInfo = value; OnPropertyChanged(nameof(DestinationTerminalInfo)); } }

    }    
}
