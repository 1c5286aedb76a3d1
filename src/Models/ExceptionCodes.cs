using System;

namespace TaldeNo.Models;

/// <summary>
/// Exception codes model
/// </summary>
public class ExceptionCodes
{

    /// <summary>
    /// Gets or sets Id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets ExceptionCode
    /// </summary>
    public string ExceptionCode { get; set; }

    /// <summary>
    /// Gets or sets Description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets Type
    /// </summary>
    public int? Type { get; set; }

}
