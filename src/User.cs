namespace DorveLia_Models.Entities;

/// <summary>
/// A user of the system: a customer (doctor) or a sales executive with the addresses of their
/// hierarchy.
/// </summary>
public class User
{
    public string? Email { get; set; }
    public string? FullName { get; set; }
    public string? MobileNumber { get; set; }
    public string? CompanyName { get; set; }
    public string? CustomerCode { get; set; }
    public string? ScmEmailId { get; set; }
    public string? RmEmailId { get; set; }
    public string? ZmEmailId { get; set; }
    public string? Marketing1EmailId { get; set; }
    public string? Marketing2EmailId { get; set; }
}
