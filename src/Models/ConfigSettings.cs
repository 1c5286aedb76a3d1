/*
 * One named configuration entry whose value and description are held as strings.
 */
namespace TaldeNo.Models;

public partial class ConfigSettings
{
    public int Id { get; set; }

    public string? Setting { get; set; }
    public string? ValueForSetting { get; set; }
    public string? Description { get; set; }
}
