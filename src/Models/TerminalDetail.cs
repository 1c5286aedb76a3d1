namespace TaldeNo.Models;

/// <summary>
/// A terminal the driver can report a freight issue at.
/// </summary>
public partial class TerminalDetail
{
    public int Id { get; set; }

    public string Name { get; set; }
}
