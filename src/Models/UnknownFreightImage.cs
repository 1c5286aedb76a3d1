namespace TaldeNo.Models;

/// <summary>
/// A photo of a freight issue; PathName is the local file until it is uploaded.
/// </summary>
public partial class UnknownFreightImage
{
    public int IssueId { get; set; }

    public string Filename { get; set; }

    public string DriverNumber { get; set; }

    public string PathName { get; set; }

    public string ServerPathName { get; set; }

    public byte[] ImageByte { get; set; }
}
