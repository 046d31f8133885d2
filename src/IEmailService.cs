using System.Threading.Tasks;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace ObneVex.Interfaces;

/// <summary>
/// The notification mails of the system. Each call returns true when the mail was sent or when
/// mail is switched off, and false when it could not be sent.
/// </summary>
public interface IEmailService
{
    Task<bool> SendOtpEmailAsync(User user, string otpCode, string? hostName = null);
    Task<bool> SendOrderSuccessEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string? hostName = null);
    Task<bool> SendCustomerAddedEmailAsync(User customer, User? salesExecutive, string? hostName = null);
    Task<bool> SendCustomerApprovedEmailAsync(User customer, User? salesExecutive, string? hostName = null);
    Task<bool> SendOrderPendingApprovalEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string? hostName = null);
    Task<bool> SendOrderApprovedEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string? hostName = null);
    Task<bool> SendAutoOrderGenerationFailedEmailAsync(User doctor, string reason, string originalOrderNumber, string? hostName = null);
    Task<bool> SendPaymentLinkEmailAsync(User user, string paymentUrl, string? hostName = null);
}
