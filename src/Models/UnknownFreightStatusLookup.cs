namespace TaldeNo.Models;

public partial class UnknownFreightStatusLookup
{
    /// <summary>
    /// Status code of a freight issue; the list adds -1 for "All".
    /// </summary>
    public int StatusCode { get; set; }

    public string StatusDescription { get; set; }
}
