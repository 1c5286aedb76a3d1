/*
 * A bindable row for one barcode scan, holding the code, time, description and status text,
 * colours for the receive and load scans, and manual-check flags.
 */
using Prism.Mvvm;
using System;

namespace TaldeNo.Models
{
      /// <summary>
      /// Only ItemScansStatus, color, IsManualChecked and IsStartManualProcess raise change
      /// notifications; the others are plain auto-properties, so changing them after binding does
      /// not refresh the view.
      /// </summary>
      public class BarCodeResult : BindableBase
      {
            private string _itemScansStatus;
            public string ScanResult { get; set; }

            public string ItemCode { get; set; }

            public DateTime? ScanTime { get; set; }

            public string ItemScansStatus
            {
                  get { return _itemScansStatus; }
                  set
                  {
                        // SetProperty stores the value and raises PropertyChanged only when it
                        // differs from the current one, so repeating the same status costs
                        // nothing.
                        SetProperty(ref _itemScansStatus, value);
                  }
            }
            private string _color;
            public string color
            {
                  get { return _color; }
                  set
                  {
                        SetProperty(ref _color, value);
                  }
            }
            public string ItemDescription { get; set; }
            private bool _isManualChecked;

            public bool IsManualChecked
            {
                  get { return _isManualChecked; }
                  set
                  {
                        SetProperty(ref _isManualChecked, value);
                  }
            }

            private bool _isStartManualProcess;

            public bool IsStartManualProcess
            {
                  get { return _isStartManualProcess; }
                  set
                  {
                        SetProperty(ref _isStartManualProcess, value);
                  }
            }

            public string ReceiveScanStatus { get; set; }

            public string LoadScanStatus { get; set; }

            public string ReceiveScanColor { get; set; }

            public string LoadScanColor { get; set; }
      }
}
