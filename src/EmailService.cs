/*
 * Builds and sends HTML notification emails over SMTP: login one-time passwords, order placed,
 * pending and approved orders, customer registration and approval, failed automatic order
 * generation, and payment links. Each public method follows the same path. It checks the global
 * enable flag, then resolves a host name from its argument or the current request. From that host
 * it picks the production or development settings section, then chooses recipients, falling back
 * to the sender address. It renders an HTML body with names, notes and similar text passed through
 * HtmlText, adds CC addresses from configuration and, for several messages, from the sales
 * executive's record, and sends. No state is kept between calls: each send reads configuration
 * itself and creates its own SmtpClient. Exceptions inside each send are caught, written to both
 * ILogger and the error logger, and turned into a false result.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services;

/// <summary>
/// Each Send method returns true in two cases: the SMTP server accepted the message, or sending is
/// switched off. It returns false when no recipient can be found or an exception is caught. A true
/// result therefore does not prove that a message went out.
/// </summary>
public class EmailService : IEmailService
{
    /// <summary>
    /// Nothing from configuration is copied into fields. Each call looks up
    /// AuthSettings:EnableSmsEmail, the settings section and its keys on its own.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ILogger<EmailService> _logger;
    /// <summary>
    /// Each catch block passes it the exception, a source label and a short context string,
    /// alongside the ILogger entry.
    /// </summary>
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Supplies the request host when a caller passes no host name. Outside an HTTP request
    /// HttpContext is null, so the host stays null and the production section is chosen.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public EmailService(
        IConfiguration configuration,
        ILogger<EmailService> logger,
        IErrorLogger errorLogger,
        IHttpContextAccessor httpContextAccessor)
    {
        _configuration = configuration;
        _logger = logger;
        _errorLogger = errorLogger;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Master switch for every send in this class. When it is off, the public methods return true
    /// without reading any other settings or contacting a server.
    /// </summary>
    private bool IsEmailEnabled()
    {
        // GetValue<bool> yields false when the key is absent, so email stays off until the key is
        // explicitly set to true.
        return _configuration.GetValue<bool>("AuthSettings:EnableSmsEmail");
    }

    /// <summary>
    /// Prepares a value for insertion into the HTML bodies. WebUtility.HtmlEncode turns characters
    /// such as &lt;, &gt;, &amp; and quotes, including the apostrophe, into entities. Text like
    /// &lt;b&gt; then shows literally instead of acting as markup, and an apostrophe in a name does
    /// not end a single-quoted style or href attribute.
    /// </summary>
    private static string? HtmlText(string? value)
    {
        return WebUtility.HtmlEncode(value);
    }

    /// <summary>
    /// Copies the comma-separated addresses from the section's Cc key into the message CC. It skips
    /// any address already in CC or To, compared case-insensitively. It must run after the To
    /// recipients are added, or an address that is both recipient and configured CC would appear
    /// twice.
    /// </summary>
    private void AddConfigCc(MailMessage mailMessage, IConfigurationSection configSection)
    {
        var configCc = configSection["Cc"];
        if (!string.IsNullOrEmpty(configCc))
        {
            var ccAddresses = configCc.Split(',', System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var ccAddressStr in ccAddresses)
            {
                var ccAddress = ccAddressStr.Trim();
                // The check reads the live CC collection, so repeats within the configured list
                // are filtered too, not only clashes with To.
                if (!mailMessage.CC.Any(x => x.Address.Equals(ccAddress, System.StringComparison.OrdinalIgnoreCase)) &&
                    !mailMessage.To.Any(x => x.Address.Equals(ccAddress, System.StringComparison.OrdinalIgnoreCase)))
                {
                    // new MailAddress throws FormatException for a malformed entry. The exception
                    // leaves this helper and is caught by the calling Send method, which then
                    // returns false.
                    mailMessage.CC.Add(new MailAddress(ccAddress));
                }
            }
        }
    }

    /// <summary>
    /// Mails the login one-time password to the user's own address. hostName selects the settings
    /// section; when it is null or empty, the current request's host is used instead.
    /// </summary>
    public async Task<bool> SendOtpEmailAsync(User user, string otpCode, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping OTP email to {Email}.", user.Email);
            return true;
        }

        // An empty string here triggers the From fallback below. A user without an address
        // therefore has the OTP mailed to the configured sender address instead.
        string? toEmail = user.Email ?? "";
        string userName = user.FullName ?? "User";
        
        try
        {
            // Fallback to fetching host name from HttpContext if not provided
            if (string.IsNullOrEmpty(hostName))
            {
                // Host.Host is the host name without the port, so a request to localhost:5001
                // yields "localhost" and matches the equality test below.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            // The staging test is an ordinal, case-sensitive substring match, while localhost is
            // compared ignoring case; a null host counts as production. Example: "LOCALHOST" and
            // "app.staging-portal.example.net" both select EmailSettings_Dev, while
            // "Staging-Portal.example" or any other host selects EmailSettings.
            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";
            
            var configSection = _configuration.GetSection(configKey);
            
            // Fallback to standard EmailSettings if config section doesn't exist for this host
            if (!configSection.Exists() && isDevOrLocal)
            {
                // A development host with no EmailSettings_Dev section uses the production
                // section. Whether EmailSettings itself exists is not checked; if it is missing,
                // every key below reads null and the defaults apply.
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            // Port defaults to 25 when the key is absent. A value that is not an integer makes
            // int.Parse throw, and the catch turns that into a false result.
            var port = int.Parse(configSection["Port"] ?? "25");
            // bool.Parse accepts only "true" or "false" in any letter case, with optional
            // surrounding whitespace. A value such as "1" or "yes" throws and ends in the catch.
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            // Username decides the authentication mode below; Password is only used together with
            // it.
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            // With no user address, the message goes to the configured From address. It is still
            // sent, just to the sender mailbox.
            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogInformation("To email address is empty or null. Assigning from address as to.");
                toEmail = from;
            }

            // This is empty only when both the user address and From are empty. It is the one
            // failure path that returns false without an exception and without an error-logger
            // entry.
            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null and From email is also empty. Email will not be sent.");
                return false;
            }

            // Host is logged as resolved and may be null when there was no request and no
            // argument.
            _logger.LogInformation("Sending OTP email to {Email} for host: {Host}", toEmail, hostName);

            // The using declaration disposes the client when the method returns, whether the send
            // succeeded or threw. Each call opens its own client.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            
            // With a username, the explicit NetworkCredential is used. Without one,
            // UseDefaultCredentials asks for the credentials of the account the process runs
            // under.
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            string subject = "Your Login OTP - Brinebex";
            // The user name is HTML-encoded before insertion. The five-minute validity in the text
            // is wording only; nothing here enforces it.
            string body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 5px;'>
                            <h2 style='color: #0056b3;'>Hello {HtmlText(userName)},</h2>
                            <p>Your One-Time Password (OTP) for logging into Brinebex is:</p>
                            <div style='background-color: #f8f9fa; padding: 15px; text-align: center; border-radius: 4px;'>
                                <span style='font-size: 24px; font-weight: bold; letter-spacing: 5px; color: #333;'>{otpCode}</span>
                            </div>
                            <p>This OTP is valid for 5 minutes. Please do not share this code with anyone.</p>
                            <hr style='border: 0; border-top: 1px solid #eee; margin: 20px 0;' />
                            <p style='font-size: 12px; color: #777;'>Sent from Brinebex System. If you didn't request this, please ignore this email.</p>
                        </div>";

            // new MailAddress(from) throws if From is empty or malformed. This can happen when the
            // user has an address but the section has no From; the catch then returns false.
            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            // MailAddressCollection.Add(string) parses the address text, so a malformed user
            // address throws here and is reported through the catch.
            mailMessage.To.Add(toEmail);
            // Called after To is filled, so a configured CC equal to the recipient is not added a
            // second time.
            AddConfigCc(mailMessage, configSection);

            // Completion means the server accepted the message. Bounces or delivery failures
            // reported later by the server do not reach this method.
            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // Both loggers get the recipient after fallback, so an entry can show the From address
            // when the user had none. Configuration parse errors land here too.
            _logger.LogError(ex, "Error sending OTP email to {Email}", toEmail);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendOtpEmailAsync", $"To: {toEmail}");
            return false;
        }
    }

    /// <summary>
    /// Tells the ordering doctor that an order was placed, with an item table and totals. It copies
    /// the sales executive and the addresses held on that executive's record. salesExecutive may be
    /// null; the mail then names "System" as the placer and has no hierarchy CC.
    /// </summary>
    public async Task<bool> SendOrderSuccessEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping Order Success email for {OrderNumber} to {Email}.", order.OrderNumber, doctor.Email);
            return true;
        }

        // Null is allowed here. string.IsNullOrEmpty treats it like an empty address, so the From
        // fallback applies.
        string? toEmail = doctor.Email;
        try
        {
            if (string.IsNullOrEmpty(hostName))
            {
                // Host resolution and section choice work as in SendOtpEmailAsync, including the
                // fallback to the production section.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";

            var configSection = _configuration.GetSection(configKey);

            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            // Same defaults and the same parse failures as in SendOtpEmailAsync.
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            // A doctor without an address has the confirmation sent to From, with the hierarchy
            // still copied.
            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogInformation("To email address is empty or null. Assigning from address as to.");
                toEmail = from;
            }

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null and From email is also empty. Email will not be sent.");
                return false;
            }

            _logger.LogInformation("Sending Order Success email for Order {OrderNumber} to {Email} for host: {Host}", order.OrderNumber, toEmail, hostName);

            // One client per call, disposed at method exit; the authentication choice below
            // matches the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            // Build Helper Items Rows
            var itemsHtml = "";
            // Each item becomes one table row. Product names are encoded, while quantities and
            // prices are formatted directly. An order with no items produces an empty tbody, but
            // the totals rows still appear.
            foreach (var item in order.Items)
            {
                itemsHtml += $@"
                            <tr>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: left;'>{HtmlText(item.ProductName)}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: center;'>{item.Quantity}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.Price:N2}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.TotalPrice:N2}</td>
                            </tr>";
            }

            // The order number is plain text in the subject, which is not HTML, so it is not
            // encoded.
            string subject = "Order Placed - " + order.OrderNumber + " - Brinebex";
            // The Subtotal row is derived as TotalAmount plus DiscountAmount, not summed from the
            // item rows, so TotalAmount is treated as already discounted. Example: total 900 with
            // discount 100 shows Subtotal 1,000.00, Discount -₹100.00 and Grand Total 900.00. The
            // Notes block appears only when Notes is non-empty.
            string body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #28a745; margin: 0;'>Order Placed Successfully!</h2>
                                <p style='color: #666;'>Thank you for choosing Brinebex</p>
                            </div>

                            <p>Hello <strong>{HtmlText(doctor.FullName)}</strong>,</p>
                            <p>Your order has been placed successfully. Below are the order details:</p>
                            
                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin-bottom: 20px; border-left: 4px solid #28a745;'>
                                <table style='width: 100%; border-collapse: collapse;'>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Number:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderNumber}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Date:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderDate:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Payment Method:</strong></td>
                                        <td style='padding: 4px 0;'>{HtmlText(order.PaymentMethod)}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Placed By:</strong></td>
                                        <td style='padding: 4px 0;'>{(salesExecutive != null ? HtmlText(salesExecutive.FullName) + " (Sales Executive)" : "System")}</td>
                                    </tr>
                                </table>
                            </div>

                            <h3 style='border-bottom: 2px solid #eee; padding-bottom: 10px;'>Order Summary</h3>
                            <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                                <thead>
                                    <tr style='background-color: #f1f1f1;'>
                                        <th style='padding: 10px; text-align: left;'>Product</th>
                                        <th style='padding: 10px; text-align: center;'>Qty</th>
                                        <th style='padding: 10px; text-align: right;'>Price</th>
                                        <th style='padding: 10px; text-align: right;'>Total</th>
                                    </tr>
                                </thead>
                                <tbody>
                                    {itemsHtml}
                                </tbody>
                                <tfoot>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right;'><strong>Subtotal:</strong></td>
                                        <td style='padding: 10px; text-align: right;'>₹{(order.TotalAmount + order.DiscountAmount):N2}</td>
                                    </tr>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right; color: #dc3545;'><strong>Discount:</strong></td>
                                        <td style='padding: 10px; text-align: right; color: #dc3545;'>-₹{order.DiscountAmount:N2}</td>
                                    </tr>
                                    <tr style='font-size: 18px; font-weight: bold;'>
                                        <td colspan='3' style='padding: 10px; text-align: right; border-top: 2px solid #eee;'>Grand Total:</td>
                                        <td style='padding: 10px; text-align: right; color: #28a745; border-top: 2px solid #eee;'>₹{order.TotalAmount:N2}</td>
                                    </tr>
                                </tfoot>
                            </table>

                            {(string.IsNullOrEmpty(order.Notes) ? "" : "<div style='margin-bottom: 20px;'><strong>Notes:</strong> <p style='margin: 5px 0; color: #666;'>" + HtmlText(order.Notes) + "</p></div>")}


                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

            // As in the other methods, an empty or malformed From throws here and ends in the
            // catch.
            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            mailMessage.To.Add(toEmail);
            // Configured CC addresses are added before the hierarchy addresses below.
            AddConfigCc(mailMessage, configSection);

            // Add SalesExecutive and Hierarchy in CC
            var emailSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Collects the executive's own address plus RmEmailId, ZmEmailId, Marketing1EmailId
            // and Marketing2EmailId, skipping blank fields. The set is case-insensitive, so one
            // person stored in two fields is copied once.
            if (salesExecutive != null)
            {
                if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) emailSet.Add(salesExecutive.Email.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) emailSet.Add(salesExecutive.RmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) emailSet.Add(salesExecutive.ZmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) emailSet.Add(salesExecutive.Marketing1EmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) emailSet.Add(salesExecutive.Marketing2EmailId.Trim());
            }

            foreach (var ccEmail in emailSet)
            {
                // An address equal to the recipient, ignoring case, is skipped so the doctor is
                // not copied on their own mail. After the From fallback, the comparison is made
                // against From.
                if (!string.Equals(ccEmail, toEmail, System.StringComparison.OrdinalIgnoreCase))
                {
                    // A malformed hierarchy address throws FormatException here and the whole send
                    // returns false.
                    mailMessage.CC.Add(new MailAddress(ccEmail));
                }
            }

            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // The order number is logged with the recipient so a failed notice can be matched to
            // its order.
            _logger.LogError(ex, "Error sending Order Success email for Order {OrderNumber} to {Email}", order.OrderNumber, toEmail);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendOrderSuccessEmailAsync", $"To: {toEmail}, Order: {order.OrderNumber}");
            return false;
        }
    }

    /// <summary>
    /// Sends a new-customer registration notice, with the customer's contact details, to the sales
    /// executive's ScmEmailId. It copies the executive and the addresses on that record.
    /// </summary>
    public async Task<bool> SendCustomerAddedEmailAsync(User customer, User? salesExecutive, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping Customer Added email for {CustomerName}.", customer.FullName);
            return true;
        }

        // With no sales executive, or one without ScmEmailId, the recipient is empty and the From
        // fallback sends the notice to the sender address.
        string? toEmail = salesExecutive?.ScmEmailId ?? "";
        try
        {
            if (string.IsNullOrEmpty(hostName))
            {
                // Host resolution and section choice work as in SendOtpEmailAsync.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";

            var configSection = _configuration.GetSection(configKey);

            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogInformation("To email address is empty or null. Assigning from address as to.");
                // The fallback is the only route when salesExecutive is null, since no other
                // recipient is derived in that case.
                toEmail = from;
            }

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null and From email is also empty. Email will not be sent.");
                return false;
            }

            _logger.LogInformation("Sending Customer Added email to SCM {Email} for host: {Host}", toEmail, hostName);

            // Client lifetime and authentication choice are the same as in the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            // The subject is fixed and carries no customer data.
            var subject = "New Customer Registration - Pending Approval - Brinebex";
            // CompanyName is replaced with "N/A" before encoding when null. Name, mobile number
            // and email are encoded as they are.
            var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #007bff; margin: 0;'>New Customer Registration</h2>
                                <p style='color: #666;'>Action Required for Approval</p>
                            </div>

                            <p>Hello <strong>SCM Team</strong>,</p>
                            <p>A new customer has registered on Brinebex and is pending approval.</p>
                            
                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin: 20px 0; border-left: 4px solid #007bff;'>
                                <p style='margin: 0;'><strong>Customer Details:</strong></p>
                                <p style='margin: 5px 0 0 0;'>Name: {HtmlText(customer.FullName)}</p>
                                <p style='margin: 5px 0 0 0;'>Mobile: {HtmlText(customer.MobileNumber)}</p>
                                <p style='margin: 5px 0 0 0;'>Email: {HtmlText(customer.Email)}</p>
                                <p style='margin: 5px 0 0 0;'>Company: {HtmlText(customer.CompanyName ?? "N/A")}</p>
                            </div>

                            <p>Please log in to the panel to review and approve this customer.</p>

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            // Recipients are added in the same order as in the order emails: To, then configured
            // CC, then hierarchy.
            mailMessage.To.Add(toEmail);
            AddConfigCc(mailMessage, configSection);

            // Add SalesExecutive and Hierarchy in CC
            var emailSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Same hierarchy set as the order emails. The skip below compares each entry with
            // ScmEmailId, which is the recipient here.
            if (salesExecutive != null)
            {
                if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) emailSet.Add(salesExecutive.Email.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) emailSet.Add(salesExecutive.RmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) emailSet.Add(salesExecutive.ZmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) emailSet.Add(salesExecutive.Marketing1EmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) emailSet.Add(salesExecutive.Marketing2EmailId.Trim());
            }

            foreach (var ccEmail in emailSet)
            {
                if (!string.Equals(ccEmail, toEmail, System.StringComparison.OrdinalIgnoreCase))
                {
                    mailMessage.CC.Add(new MailAddress(ccEmail));
                }
            }

            // A false result here means the registration happened but the notice did not go out;
            // the registration itself is not affected by this method.
            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // The source label ends with "Email Send Fail" and is passed to the error logger as
            // written.
            _logger.LogError(ex, "Error sending Customer Added email to SCM {Email}", toEmail);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendCustomerAddedEmailAsync Email Send Fail", $"To: {toEmail}");
            return false;
        }
    }

    /// <summary>
    /// Tells the customer their account was approved, copying the sales executive and that
    /// executive's hierarchy when one is given.
    /// </summary>
    public async Task<bool> SendCustomerApprovedEmailAsync(User customer, User? salesExecutive, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping Customer Approved email to {Email}.", customer.Email);
            return true;
        }

        // The customer's address is the recipient; without one, the approval notice goes to From.
        string? toEmail = customer.Email ?? "";
        try
        {
            if (string.IsNullOrEmpty(hostName))
            {
                // Host resolution and section choice work as in SendOtpEmailAsync.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";

            var configSection = _configuration.GetSection(configKey);

            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogInformation("To email address is empty or null. Assigning from address as to.");
                toEmail = from;
            }

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null and From email is also empty. Email will not be sent.");
                return false;
            }

            _logger.LogInformation("Sending Customer Approved email to {Email} for host: {Host}", toEmail, hostName);

            // Client lifetime and authentication choice are the same as in the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            var subject = "Account Approved - Brinebex";
            // Email and mobile number fall back to "N/A" before encoding, so the details block is
            // never blank when a field is null.
            var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #28a745; margin: 0;'>Account Approved Successfully!</h2>
                                <p style='color: #666;'>Welcome to Brinebex</p>
                            </div>

                            <p>Hello <strong>{HtmlText(customer.FullName)}</strong>,</p>
                            <p>Congratulations! Your account has been registered and approved successfully. You can now login to Brinebex using your credentials and start placing orders.</p>

                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin: 20px 0; border-left: 4px solid #28a745;'>
                                <p style='margin: 0;'><strong>Account Details:</strong></p>
                                <p style='margin: 5px 0 0 0;'>Name: {HtmlText(customer.FullName)}</p>
                                <p style='margin: 5px 0 0 0;'>Email: {HtmlText(customer.Email ?? "N/A")}</p>
                                <p style='margin: 5px 0 0 0;'>Mobile: {HtmlText(customer.MobileNumber ?? "N/A")}</p>
                            </div>

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            // The customer is the only To recipient; configured and hierarchy addresses follow as
            // CC.
            mailMessage.To.Add(toEmail);
            AddConfigCc(mailMessage, configSection);

            // Add SalesExecutive and Hierarchy in CC
            var emailSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Same five-field hierarchy set as in the order success email, trimmed and
            // deduplicated ignoring case.
            if (salesExecutive != null)
            {
                if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) emailSet.Add(salesExecutive.Email.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) emailSet.Add(salesExecutive.RmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) emailSet.Add(salesExecutive.ZmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) emailSet.Add(salesExecutive.Marketing1EmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) emailSet.Add(salesExecutive.Marketing2EmailId.Trim());
            }

            foreach (var ccEmail in emailSet)
            {
                // Keeps the customer out of CC if one of the hierarchy fields holds the same
                // address.
                if (!string.Equals(ccEmail, toEmail, System.StringComparison.OrdinalIgnoreCase))
                {
                    mailMessage.CC.Add(new MailAddress(ccEmail));
                }
            }

            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // The recipient is logged after fallback, so it may be the From address.
            _logger.LogError(ex, "Error sending Customer Approved email to {Email}", toEmail);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendCustomerApprovedEmailAsync Email Send Fail", $"To: {toEmail}");
            return false;
        }
    }

    /// <summary>
    /// Asks the marketing addresses on the sales executive's record to approve a newly placed
    /// order. Unlike the other methods, it can have two To recipients, and its CC holds only the
    /// executive's own address, RmEmailId and ZmEmailId.
    /// </summary>
    public async Task<bool> SendOrderPendingApprovalEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping Order Pending Approval email for {OrderNumber}.", order.OrderNumber);
            return true;
        }

        // Marketing Team Emails (Marketing1EmailId, Marketing2EmailId)
        var toEmails = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Built before the try block. With no sales executive the set stays empty and the From
        // fallback below applies.
        if (salesExecutive != null)
        {
            // The set is case-insensitive, so identical Marketing1EmailId and Marketing2EmailId
            // values produce one recipient.
            if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) toEmails.Add(salesExecutive.Marketing1EmailId.Trim());
            if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) toEmails.Add(salesExecutive.Marketing2EmailId.Trim());
        }

        try
        {
            if (string.IsNullOrEmpty(hostName))
            {
                // Host resolution and section choice work as in SendOtpEmailAsync.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";

            var configSection = _configuration.GetSection(configKey);

            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            // From is added only when it is non-empty, so an empty set after this step means there
            // is no recipient at all.
            if (toEmails.Count == 0)
            {
                _logger.LogInformation("To email address list is empty. Assigning from address as to.");
                if (!string.IsNullOrEmpty(from)) toEmails.Add(from);
            }

            // Returns false without an exception or an error-logger entry, as in the
            // single-recipient methods.
            if (toEmails.Count == 0)
            {
                _logger.LogWarning("To email address list is empty and From email is also empty. Email will not be sent.");
                return false;
            }

            _logger.LogInformation("Sending Order Pending Approval email for Order {OrderNumber} for host: {Host}", order.OrderNumber, hostName);

            // Client lifetime and authentication choice are the same as in the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            // Build Helper Items Rows
            var itemsHtml = "";
            // Item rows are built exactly as in the order success email.
            foreach (var item in order.Items)
            {
                itemsHtml += $@"
                            <tr>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: left;'>{HtmlText(item.ProductName)}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: center;'>{item.Quantity}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.Price:N2}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.TotalPrice:N2}</td>
                            </tr>";
            }

            // The subject carries no order number, so the body is the only place it appears.
            var subject = $"Order Placed - Pending Approval";
            // Customer code falls back to "N/A" before encoding. The totals use the same derived
            // Subtotal as the other order emails: TotalAmount plus DiscountAmount.
            var body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #ffc107; margin: 0;'>Order Placed - Pending Approval</h2>
                                <p style='color: #666;'>Action Required</p>
                            </div>

                            <p>Hello <strong>Marketing Team</strong>,</p>
                            <p>A new order has been placed by <strong>{HtmlText(doctor.FullName)}</strong> and is pending approval.</p>
                            
                            <div style='background-color: #fff3cd; padding: 15px; border-radius: 6px; margin-bottom: 20px; border-left: 4px solid #ffc107;'>
                                <table style='width: 100%; border-collapse: collapse;'>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Number:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderNumber}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Customer:</strong></td>
                                        <td style='padding: 4px 0;'>{HtmlText(doctor.FullName)} ({HtmlText(doctor.CustomerCode ?? "N/A")})</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Date:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderDate:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Placed By:</strong></td>
                                        <td style='padding: 4px 0;'>{(salesExecutive != null ? HtmlText(salesExecutive.FullName) + " (Sales Executive)" : "System")}</td>
                                    </tr>
                                </table>
                            </div>

                            <h3 style='border-bottom: 2px solid #eee; padding-bottom: 10px;'>Order Summary</h3>
                            <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                                <thead>
                                    <tr style='background-color: #f1f1f1;'>
                                        <th style='padding: 10px; text-align: left;'>Product</th>
                                        <th style='padding: 10px; text-align: center;'>Qty</th>
                                        <th style='padding: 10px; text-align: right;'>Price</th>
                                        <th style='padding: 10px; text-align: right;'>Total</th>
                                    </tr>
                                </thead>
                                <tbody>
                                    {itemsHtml}
                                </tbody>
                                <tfoot>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right;'><strong>Subtotal:</strong></td>
                                        <td style='padding: 10px; text-align: right;'>₹{(order.TotalAmount + order.DiscountAmount):N2}</td>
                                    </tr>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right; color: #dc3545;'><strong>Discount:</strong></td>
                                        <td style='padding: 10px; text-align: right; color: #dc3545;'>-₹{order.DiscountAmount:N2}</td>
                                    </tr>
                                    <tr style='font-size: 18px; font-weight: bold;'>
                                        <td colspan='3' style='padding: 10px; text-align: right; border-top: 2px solid #eee;'>Grand Total:</td>
                                        <td style='padding: 10px; text-align: right; color: #28a745; border-top: 2px solid #eee;'>₹{order.TotalAmount:N2}</td>
                                    </tr>
                                </tfoot>
                            </table>

                            {(string.IsNullOrEmpty(order.Notes) ? "" : "<div style='margin-bottom: 20px;'><strong>Notes:</strong> <p style='margin: 5px 0; color: #666;'>" + HtmlText(order.Notes) + "</p></div>")}

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            // Each address is parsed as it is added; a malformed one throws and the send returns
            // false.
            foreach (var toEmail in toEmails)
            {
                mailMessage.To.Add(toEmail);
            }
            // Runs after all To addresses are present, so a configured CC that matches either
            // marketing address is skipped.
            AddConfigCc(mailMessage, configSection);

            // Add SalesExecutive Email, RmEmailId, and ZmEmailId to CC list
            var ccEmails = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // The marketing fields are left out of this set because they are already the To
            // recipients.
            if (salesExecutive != null)
            {
                if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) ccEmails.Add(salesExecutive.Email.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) ccEmails.Add(salesExecutive.RmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) ccEmails.Add(salesExecutive.ZmEmailId.Trim());
            }

            foreach (var ccEmail in ccEmails)
            {
                // Contains uses the set's OrdinalIgnoreCase comparer, so an executive address
                // equal to a marketing recipient in another letter case is left out of CC.
                if (!toEmails.Contains(ccEmail))
                {
                    mailMessage.CC.Add(new MailAddress(ccEmail));
                }
            }

            // One message goes to all recipients at once; no per-recipient result is available.
            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // Only the order number is recorded, since there may be several recipients.
            _logger.LogError(ex, "Error sending First Order Pending Approval email");
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendFirstOrderPendingApprovalEmailAsync", $"Order: {order.OrderNumber}");
            return false;
        }
    }

    /// <summary>
    /// Tells the doctor that an order was approved, with the item table and totals. It copies the
    /// sales executive and that executive's hierarchy when given.
    /// </summary>
    public async Task<bool> SendOrderApprovedEmailAsync(User? salesExecutive, User doctor, OrderResponseDto order, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping Order Approved email for {OrderNumber} to {Email}.", order.OrderNumber, doctor.Email);
            return true;
        }

        // A doctor without an address has the approval sent to From.
        string? toEmail = doctor.Email ?? "";
        try
        {
            if (string.IsNullOrEmpty(hostName))
            {
                // Host resolution and section choice work as in SendOtpEmailAsync.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";

            var configSection = _configuration.GetSection(configKey);

            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogInformation("To email address is empty or null. Assigning from address as to.");
                toEmail = from;
            }

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null and From email is also empty. Email will not be sent.");
                return false;
            }

            _logger.LogInformation("Sending Order Approved email for Order {OrderNumber} to {Email} for host: {Host}", order.OrderNumber, toEmail, hostName);

            // Client lifetime and authentication choice are the same as in the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            // Build Helper Items Rows
            var itemsHtml = "";
            // Item rows are built exactly as in the order success email.
            foreach (var item in order.Items)
            {
                itemsHtml += $@"
                            <tr>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: left;'>{HtmlText(item.ProductName)}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: center;'>{item.Quantity}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.Price:N2}</td>
                                <td style='padding: 10px; border-bottom: 1px solid #eee; text-align: right;'>₹{item.TotalPrice:N2}</td>
                            </tr>";
            }

            string subject = "Order Placed - Approved";
            // Approval Date comes from DateTime.UtcNow at the moment of sending, not from a value
            // stored on the order, so a delayed send shows a later time. The GST note is fixed
            // text.
            string body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #28a745; margin: 0;'>Order Approved</h2>
                                <p style='color: #666;'>Your order is being processed</p>
                            </div>

                            <p>Hello <strong>{HtmlText(doctor.FullName)}</strong>,</p>
                            <p>Your order #{order.OrderNumber} has been approved and is now being processed.</p>
                            
                            <div style='background-color: #f8f9fa; padding: 15px; border-radius: 6px; margin-bottom: 20px; border-left: 4px solid #28a745;'>
                                <table style='width: 100%; border-collapse: collapse;'>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Number:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderNumber}</td>
                                    </tr>
                                    <tr>
                                        <td style='padding: 4px 0;'><strong>Order Date:</strong></td>
                                        <td style='padding: 4px 0;'>{order.OrderDate:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                     <tr>
                                        <td style='padding: 4px 0;'><strong>Approval Date:</strong></td>
                                        <td style='padding: 4px 0;'>{DateTime.UtcNow:dd MMM yyyy HH:mm}</td>
                                    </tr>
                                </table>
                            </div>

                            <h3 style='border-bottom: 2px solid #eee; padding-bottom: 10px;'>Order Summary</h3>
                            <table style='width: 100%; border-collapse: collapse; margin-bottom: 20px;'>
                                <thead>
                                    <tr style='background-color: #f1f1f1;'>
                                        <th style='padding: 10px; text-align: left;'>Product</th>
                                        <th style='padding: 10px; text-align: center;'>Qty</th>
                                        <th style='padding: 10px; text-align: right;'>Price</th>
                                        <th style='padding: 10px; text-align: right;'>Total</th>
                                    </tr>
                                </thead>
                                <tbody>
                                    {itemsHtml}
                                </tbody>
                                <tfoot>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right;'><strong>Subtotal:</strong></td>
                                        <td style='padding: 10px; text-align: right;'>₹{(order.TotalAmount + order.DiscountAmount):N2}</td>
                                    </tr>
                                    <tr>
                                        <td colspan='3' style='padding: 10px; text-align: right; color: #dc3545;'><strong>Discount:</strong></td>
                                        <td style='padding: 10px; text-align: right; color: #dc3545;'>-₹{order.DiscountAmount:N2}</td>
                                    </tr>
                                    <tr style='font-size: 18px; font-weight: bold;'>
                                        <td colspan='3' style='padding: 10px; text-align: right; border-top: 2px solid #eee;'>Grand Total:</td>
                                        <td style='padding: 10px; text-align: right; color: #28a745; border-top: 2px solid #eee;'>₹{order.TotalAmount:N2}</td>
                                    </tr>
                                </tfoot>
                            </table>
                            <p style='font-size: 15px;'> <b> Note :</b> Prices are including of GST. </p>
                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            // The doctor is the only To recipient, followed by configured CC and hierarchy CC.
            mailMessage.To.Add(toEmail);
            AddConfigCc(mailMessage, configSection);

            // Add SalesExecutive and Hierarchy in CC
            var emailSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Same five-field hierarchy set as in the order success email.
            if (salesExecutive != null)
            {
                if (!string.IsNullOrWhiteSpace(salesExecutive.Email)) emailSet.Add(salesExecutive.Email.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.RmEmailId)) emailSet.Add(salesExecutive.RmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.ZmEmailId)) emailSet.Add(salesExecutive.ZmEmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing1EmailId)) emailSet.Add(salesExecutive.Marketing1EmailId.Trim());
                if (!string.IsNullOrWhiteSpace(salesExecutive.Marketing2EmailId)) emailSet.Add(salesExecutive.Marketing2EmailId.Trim());
            }

            foreach (var ccEmail in emailSet)
            {
                // Prevents the doctor, or From after fallback, from also appearing in CC.
                if (!string.Equals(ccEmail, toEmail, System.StringComparison.OrdinalIgnoreCase))
                {
                    mailMessage.CC.Add(new MailAddress(ccEmail));
                }
            }

            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // The order number and recipient are both recorded for matching a failed notice.
            _logger.LogError(ex, "Error sending Order Approved email for Order {OrderNumber} to {Email}", order.OrderNumber, toEmail);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendOrderApprovedEmailAsync", $"To: {toEmail}, Order: {order.OrderNumber}");
            return false;
        }
    }
    /// <summary>
    /// Alerts the addresses in the section's Cc key that automatic order generation failed for a
    /// customer. Here the configured Cc list is used as the To recipients and AddConfigCc is not
    /// called. reason and originalOrderNumber come from the caller and are encoded into the body.
    /// </summary>
    public async Task<bool> SendAutoOrderGenerationFailedEmailAsync(User doctor, string reason, string originalOrderNumber, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping Auto Order Generation Failed email for {DoctorName}.", doctor.FullName);
            return true;
        }

        try
        {
            // Fallback to fetching host name from HttpContext if not provided
            if (string.IsNullOrEmpty(hostName))
            {
                // Host resolution and section choice work as in SendOtpEmailAsync.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            // This is logged before the settings are read, so it appears even when the send later
            // returns false.
            _logger.LogInformation("Sending Auto Order Generation Failed email for Doctor {DoctorName} to CC mentioned users.", doctor.FullName);

            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";

            var configSection = _configuration.GetSection(configKey);

            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";
            // Read here as the recipient list, not as copy addresses.
            var configCc = configSection["Cc"];

            // If CC is empty, default to from address
            if (string.IsNullOrEmpty(configCc))
            {
                _logger.LogInformation("CC mentioned user email is empty. Assigning from address as to.");
                // With no Cc value, the alert goes to From alone.
                configCc = from;
            }

            // Empty only when both Cc and From are empty; returns false without an error-logger
            // entry.
            if (string.IsNullOrEmpty(configCc))
            {
                _logger.LogWarning("To email address (CC mentioned user) is empty and From email is also empty. Auto Order Generation Failed email will not be sent.");
                return false;
            }



            // Client lifetime and authentication choice are the same as in the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            // Construct Pure HTML String
            string subject = "Alert: Auto Order Generation Failed - " + doctor.CustomerCode;
            // Customer name, customer code, original order number and reason are all encoded. The
            // failure time is taken from DateTime.UtcNow at sending and labelled UTC. The subject
            // appends CustomerCode as plain text, so a null code leaves the subject ending in the
            // dash.
            string body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 650px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #dc3545; margin: 0;'>Auto Order Generation Failed</h2>
                                <p style='color: #666;'>Action Required</p>
                            </div>

                            <p>Hello,</p>
                            <p>An automatic order generation has failed for the following customer after successful payment of their previous order.</p>
                            
                            <div style='background-color: #f8d7da; padding: 15px; border-radius: 6px; margin: 20px 0; border-left: 4px solid #dc3545;'>
                                <p style='margin: 0;'><strong>Failure Details:</strong></p>
                                <p style='margin: 5px 0 0 0;'><strong>Customer Name:</strong> {HtmlText(doctor.FullName)}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Customer Code:</strong> {HtmlText(doctor.CustomerCode ?? "N/A")}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Original Order Number:</strong> {HtmlText(originalOrderNumber)}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Reason for Failure:</strong> {HtmlText(reason)}</p>
                                <p style='margin: 5px 0 0 0;'><strong>Failure Date:</strong> {DateTime.UtcNow:dd MMM yyyy HH:mm} UTC</p>
                            </div>

                            <p>Please review the customer's account and take necessary action to ensure future orders can be generated correctly.</p>

                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. This is an automated email, please do not reply.</p>
                        </div>";

            // An empty or malformed From throws here, as in the other methods.
            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };

            // Add the configured CC addresses as recipients
            var ccAddresses = configCc.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Entries are added in listed order after trimming. When the fallback applied, the
            // single From address is the only piece.
            foreach (var ccAddress in ccAddresses)
            {
                // Each entry is parsed by new MailAddress, which throws FormatException on a
                // malformed entry and ends the send with false.
                mailMessage.To.Add(new MailAddress(ccAddress.Trim()));
            }

            // The alert has no CC; every address sits in To.
            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // Identified by doctor name and original order, since there is no single recipient to
            // report.
            _logger.LogError(ex, "Error sending Auto Order Generation Failed email for Doctor {DoctorName}", doctor.FullName);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendAutoOrderGenerationFailedEmailAsync", $"Doctor: {doctor.FullName}, OriginalOrder: {originalOrderNumber}");
            return false;
        }
    }

    /// <summary>
    /// Mails the user a link to the payment gateway, shown both as a button and as copyable text.
    /// Recipient choice, settings and error handling match SendOtpEmailAsync.
    /// </summary>
    public async Task<bool> SendPaymentLinkEmailAsync(User user, string paymentUrl, string? hostName = null)
    {
        if (!IsEmailEnabled())
        {
            _logger.LogInformation("Email sending is disabled. Skipping payment link email to {Email}.", user.Email);
            return true;
        }

        // An empty address sends the link to the configured From address instead of the user.
        string? toEmail = user.Email ?? "";
        string userName = user.FullName ?? "User";
        
        try
        {
            // Fallback to fetching host name from HttpContext if not provided
            if (string.IsNullOrEmpty(hostName))
            {
                // Uses the request host when no host name is passed; with no request, production
                // settings apply.
                hostName = _httpContextAccessor.HttpContext?.Request?.Host.Host;
            }

            // Same host rule as SendOtpEmailAsync: a case-sensitive staging substring match or a
            // case-insensitive localhost match.
            bool isDevOrLocal = hostName != null && (hostName.Contains("staging-portal.example") || hostName.Equals("localhost", System.StringComparison.OrdinalIgnoreCase));
            string configKey = isDevOrLocal ? "EmailSettings_Dev" : "EmailSettings";
            
            var configSection = _configuration.GetSection(configKey);
            
            // Fallback to standard EmailSettings if config section doesn't exist for this host
            if (!configSection.Exists() && isDevOrLocal)
            {
                configSection = _configuration.GetSection("EmailSettings");
            }

            var host = configSection["Host"];
            // Same defaults and parse failures as in SendOtpEmailAsync.
            var port = int.Parse(configSection["Port"] ?? "25");
            var enableSsl = bool.Parse(configSection["EnableSsl"] ?? "false");
            var username = configSection["Username"];
            var password = configSection["Password"];
            var from = configSection["From"] ?? "";

            // The From fallback applies here as in the OTP email.
            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogInformation("To email address is empty or null. Assigning from address as to.");
                toEmail = from;
            }

            if (string.IsNullOrEmpty(toEmail))
            {
                _logger.LogWarning("To email address is empty or null and From email is also empty. Email will not be sent.");
                return false;
            }

            _logger.LogInformation("Sending payment link email to {Email} for host: {Host}", toEmail, hostName);

            // Client lifetime and authentication choice are the same as in the other methods.
            using var client = new SmtpClient(host, port);
            client.EnableSsl = enableSsl;
            
            if (!string.IsNullOrEmpty(username))
            {
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(username, password);
            }
            else
            {
                client.UseDefaultCredentials = true;
            }

            string subject = "Your Secure Payment Link - Brinebex";
            // The payment URL sits inside a single-quoted href. The apostrophe is encoded, so it
            // cannot end the attribute early, and "&" becomes "&amp;", which mail clients turn
            // back into "&" when the link is followed.
            string body = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; border: 1px solid #eee; border-radius: 8px; max-width: 600px; color: #333;'>
                            <div style='text-align: center; margin-bottom: 20px;'>
                                <h2 style='color: #0056b3; margin: 0;'>Secure Payment Link</h2>
                                <p style='color: #666;'>Brinebex Online Payment Support</p>
                            </div>
                            <p>Hello <strong>{HtmlText(userName)}</strong>,</p>
                            <p>You have requested a secure link to complete your pending payments at Brinebex.</p>
                            <p>Please click the button below to proceed to the payment gateway:</p>
                            <div style='text-align: center; margin: 30px 0;'>
                                <a href='{HtmlText(paymentUrl)}' style='background-color: #007bff; color: white; padding: 14px 28px; text-decoration: none; border-radius: 5px; font-weight: bold; display: inline-block;'>Pay Now</a>
                            </div>
                            <p style='color: #dc3545; font-size: 14px;'><strong>Important:</strong> This link is intended only for your use. Please do not share this email or link with anyone.</p>
                            <p>If the button doesn't work, copy and paste the following URL into your browser:</p>
                            <p style='word-break: break-all; color: #007bff; font-size: 13px;'>{HtmlText(paymentUrl)}</p>
                            <hr style='border: 0; border-top: 1px solid #eee; margin: 25px 0;' />
                            <p style='font-size: 12px; color: #777; text-align: center;'>Sent from Brinebex System. If you didn't request this, please ignore this email.</p>
                        </div>";

            // An empty or malformed From throws here and the method returns false.
            var mailMessage = new MailMessage
            {
                From = new MailAddress(from),
                Subject = subject,
                Body = body,
                IsBodyHtml = true,
            };
            // The user, or From after fallback, is the only To recipient; no hierarchy CC is
            // added.
            mailMessage.To.Add(toEmail);
            // Configured CC addresses are added after To so the recipient is not duplicated.
            AddConfigCc(mailMessage, configSection);

            // A true result means the server accepted the message, not that the link was opened or
            // the payment was made.
            await client.SendMailAsync(mailMessage);
            return true;
        }
        catch (Exception ex)
        {
            // The recipient is logged after fallback, so it may be the From address.
            _logger.LogError(ex, "Error sending payment link email to {Email}", toEmail);
            await _errorLogger.LogErrorAsync(ex, "EmailService.SendPaymentLinkEmailAsync", $"To: {toEmail}");
            return false;
        }
    }
}
