/*
 * A bindable copy of an item's fields for display, with barcode, description, stop ids, item type
 * and scan events.
 */
using Prism.Mvvm;
using System.Collections.Generic;

namespace TaldeNo.Models
{
    public partial class ItemDetailViewModel : BindableBase
    {
        public int Id { get; set; }

		public int? StopDetailId { get; set; }

		public int? LobItemDetailId { get; set; }

		public string Barcode { get; set; } = null!;

		public string ItemDescription { get; set; } = null!;

		/// <summary>
		/// Unlike ItemDetail this collection has no initialiser, so it is null until assigned.
		/// </summary>
		public ICollection<ItemScanEvent> ItemScanEvent { get; set; }

		/// <summary>
		/// Only the two manual flags raise change notifications through SetProperty; the other
		/// properties do not refresh a bound view when changed.
		/// </summary>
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

		public int? ItemType { get; set; }
    }
}
