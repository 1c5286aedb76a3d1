/*
 * A driver account with number, names, password, induction, admin and terminal-login flags, and an
 * optional manifest given by number and id.
 */
using System;

namespace TaldeNo.Models;

public partial class DriverDetail
{
    public int Id { get; set; }

    /// <summary>
    /// DriverNumber, FirstName, LastName and Password are non-nullable but start as null until
    /// assigned.
    /// </summary>
    public string DriverNumber { get; set; } = null!;

    public string FirstName { get; set; } = null!;

    public string LastName { get; set; } = null!;
    public DateTime? RecordCreated { get; set; }

    public string Password { get; set; } = null!;

    public bool? InductionDriver { get; set; }

    public string? ManifestNumber { get; set; }

    public int? ManifestId { get; set; }
    public bool? IsAdmin { get; set; }
    public bool? IsTerminalLogin { get; set; }
}
