/*
 * A customer record with name, internal id, active flag, billing rule and dates; the two null!
 * strings are unset on a new instance.
 */
using System;

namespace TaldeNo.Models;

public partial class CustomerDetail
{
    public int Id { get; set; }

    public string CustomerName { get; set; } = null!;

    public string InternalId { get; set; } = null!;

    public bool? Active { get; set; }

    public int? CurrentBillingRule { get; set; }

    public DateTime? DateBillingStarted { get; set; }

    public DateTime? RecordCreated { get; set; }
}
