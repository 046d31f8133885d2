using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using ObneVex.Interfaces;
using ObneVex.Services;
using Xunit;

namespace ObneVex.Tests;

public sealed class EmailServiceTests : IDisposable
{
    private static readonly User Executive = new()
    {
        FullName = "Ravi Kumar",
        Email = "exec@example.com",
        RmEmailId = "rm@example.com",
        ZmEmailId = "zm@example.com",
        Marketing1EmailId = "m1@example.com",
        Marketing2EmailId = "m2@example.com",
        ScmEmailId = "scm@example.com",
    };

    private static readonly User Doctor = new() { FullName = "Dr Asha Rao", Email = "doctor@example.com", CustomerCode = "C-1001" };

    private static readonly OrderResponseDto Order = new()
    {
        OrderNumber = "ORD-2041",
        OrderDate = new DateTime(2026, 12, 1, 10, 30, 0),
        TotalAmount = 900m,
        DiscountAmount = 100m,
        Items = { new OrderItemResponseDto { ProductName = "Vitamin D3", Quantity = 2, Price = 500m, TotalPrice = 1000m } },
    };

    private static readonly string[] Hierarchy = ["exec@example.com", "rm@example.com", "zm@example.com", "m1@example.com", "m2@example.com"];

    private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start();
    private readonly string _logFolder = Path.Combine(Path.GetTempPath(), "obnevex-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string?> _settings;

    public EmailServiceTests()
    {
        _settings = new()
        {
            ["AuthSettings:EnableSmsEmail"] = "true",
            ["EmailSettings:Host"] = "localhost",
            ["EmailSettings:Port"] = _smtp.Configuration.Port.ToString(),
            ["EmailSettings:From"] = "noreply@example.com",
            ["EmailSettings:Cc"] = "ops@example.com",
            ["ErrorLogging:FilePath"] = Path.Combine(_logFolder, "errors.log"),
        };
    }

    public void Dispose()
    {
        _smtp.Dispose();
        if (Directory.Exists(_logFolder)) Directory.Delete(_logFolder, true);
    }

    // Registers the service the way the back end does and resolves it, with the current request's
    // host set when one is given.
    private IEmailService Service(string? requestHost = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(_settings).Build());
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddScoped<IErrorLogger, ErrorLogger>();
        services.AddScoped<IEmailService, EmailService>();
        var provider = services.BuildServiceProvider();
        if (requestHost != null)
        {
            var context = new DefaultHttpContext();
            context.Request.Host = new HostString(requestHost);
            provider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        }
        return provider.GetRequiredService<IEmailService>();
    }

    private SmtpMessage SingleMail(string[] to, string[] cc)
    {
        var mail = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal(to, mail.ToAddresses.Select(a => a.Address));
        Assert.Equal(cc, mail.CcAddresses.Select(a => a.Address));
        return mail;
    }

    private static string Body(SmtpMessage mail) => mail.MessageParts[0].BodyData;

    private string ErrorLog() => File.ReadAllText(Path.Combine(_logFolder, "errors.log"));

    [Fact]
    public async Task OtpEmailGoesToTheUserWithTheCode()
    {
        Assert.True(await Service().SendOtpEmailAsync(new User { Email = "asha@example.com", FullName = "Asha" }, "482913"));

        var mail = SingleMail(["asha@example.com"], ["ops@example.com"]);
        Assert.Contains("482913", Body(mail));
    }

    [Fact]
    public async Task OrderSuccessEmailGoesToTheDoctorAndCopiesTheHierarchy()
    {
        Assert.True(await Service().SendOrderSuccessEmailAsync(Executive, Doctor, Order));

        var mail = SingleMail(["doctor@example.com"], ["ops@example.com", .. Hierarchy]);
        Assert.Equal("Order Placed - ORD-2041 - Brinebex", mail.Subject);
        Assert.Contains("Vitamin D3", Body(mail));
    }

    [Fact]
    public async Task CustomerAddedEmailGoesToTheScmAddress()
    {
        Assert.True(await Service().SendCustomerAddedEmailAsync(new User { FullName = "Dr Meera", MobileNumber = "9876543210" }, Executive));

        var mail = SingleMail(["scm@example.com"], ["ops@example.com", .. Hierarchy]);
        Assert.Contains("9876543210", Body(mail));
    }

    [Fact]
    public async Task CustomerApprovedEmailGoesToTheCustomer()
    {
        Assert.True(await Service().SendCustomerApprovedEmailAsync(Doctor, Executive));

        var mail = SingleMail(["doctor@example.com"], ["ops@example.com", .. Hierarchy]);
        Assert.Contains("Account Approved Successfully!", Body(mail));
    }

    [Fact]
    public async Task OrderPendingApprovalEmailGoesToMarketingAndCopiesExecutiveRmAndZm()
    {
        Assert.True(await Service().SendOrderPendingApprovalEmailAsync(Executive, Doctor, Order));

        var mail = SingleMail(["m1@example.com", "m2@example.com"], ["ops@example.com", "exec@example.com", "rm@example.com", "zm@example.com"]);
        Assert.Contains("ORD-2041", Body(mail));
        Assert.Contains("C-1001", Body(mail));
    }

    [Fact]
    public async Task OrderApprovedEmailGoesToTheDoctorAndCopiesTheHierarchy()
    {
        Assert.True(await Service().SendOrderApprovedEmailAsync(Executive, Doctor, Order));

        var mail = SingleMail(["doctor@example.com"], ["ops@example.com", .. Hierarchy]);
        Assert.Contains("Your order #ORD-2041 has been approved", Body(mail));
        Assert.Contains("Vitamin D3", Body(mail));
    }

    [Fact]
    public async Task AutoOrderGenerationFailedEmailGoesToTheConfiguredCcEntries()
    {
        _settings["EmailSettings:Cc"] = "ops@example.com, audit@example.com";

        Assert.True(await Service().SendAutoOrderGenerationFailedEmailAsync(Doctor, "Card declined", "ORD-2041"));

        var mail = SingleMail(["ops@example.com", "audit@example.com"], []);
        Assert.Equal("Alert: Auto Order Generation Failed - C-1001", mail.Subject);
        Assert.Contains("Card declined", Body(mail));
    }

    [Fact]
    public async Task PaymentLinkEmailGoesToTheUserWithTheUrl()
    {
        Assert.True(await Service().SendPaymentLinkEmailAsync(Doctor, "https://pay.example.com/p/7f3a"));

        var mail = SingleMail(["doctor@example.com"], ["ops@example.com"]);
        Assert.Contains("href='https://pay.example.com/p/7f3a'", Body(mail));
    }

    [Fact]
    public async Task SwitchedOffSendsNothingAndReportsSuccess()
    {
        _settings["AuthSettings:EnableSmsEmail"] = "false";

        Assert.True(await Service().SendOrderSuccessEmailAsync(Executive, Doctor, Order));
        Assert.Equal(0, _smtp.ReceivedEmailCount);
    }

    [Theory]
    [InlineData("LOCALHOST", null, true, "dev@example.com")]
    [InlineData(null, "localhost", true, "dev@example.com")]
    [InlineData("app.staging-portal.example", null, true, "dev@example.com")]
    [InlineData("localhost", null, false, "noreply@example.com")]
    [InlineData(null, null, true, "noreply@example.com")]
    [InlineData(null, "portal.example.com", true, "noreply@example.com")]
    public async Task SettingsAreChosenByHost(string? hostName, string? requestHost, bool devSection, string expectedFrom)
    {
        if (devSection)
        {
            _settings["EmailSettings_Dev:Host"] = "localhost";
            _settings["EmailSettings_Dev:Port"] = _smtp.Configuration.Port.ToString();
            _settings["EmailSettings_Dev:From"] = "dev@example.com";
        }

        Assert.True(await Service(requestHost).SendPaymentLinkEmailAsync(Doctor, "https://pay.example.com/p/1", hostName));

        Assert.Equal(expectedFrom, Assert.Single(_smtp.ReceivedEmail).FromAddress.Address);
    }

    [Fact]
    public async Task WithoutRecipientTheMailGoesToFromAndWithoutFromNothingIsSent()
    {
        var noAddress = new User { FullName = "Dr Nobody" };
        Assert.True(await Service().SendOrderApprovedEmailAsync(null, noAddress, Order));
        SingleMail(["noreply@example.com"], ["ops@example.com"]);

        _settings.Remove("EmailSettings:From");
        _settings.Remove("EmailSettings:Cc");
        Assert.False(await Service().SendOrderApprovedEmailAsync(null, noAddress, Order));
        Assert.False(await Service().SendOrderPendingApprovalEmailAsync(null, noAddress, Order));
        Assert.False(await Service().SendAutoOrderGenerationFailedEmailAsync(noAddress, "Card declined", "ORD-2041"));
        Assert.Equal(1, _smtp.ReceivedEmailCount);
        Assert.False(File.Exists(Path.Combine(_logFolder, "errors.log")));
    }

    [Theory]
    [InlineData(true, "587x")]
    [InlineData(false, null)]
    public async Task FailureReturnsFalseAndIsRecordedInTheErrorLog(bool serverUp, string? port)
    {
        if (!serverUp) _smtp.Stop();
        if (port != null) _settings["EmailSettings:Port"] = port;

        Assert.False(await Service().SendCustomerApprovedEmailAsync(Doctor, Executive));

        Assert.Equal(0, _smtp.ReceivedEmailCount);
        Assert.Contains("EmailService.SendCustomerApprovedEmailAsync", ErrorLog());
        Assert.Contains("To: doctor@example.com", ErrorLog());
    }

    [Fact]
    public async Task UserSuppliedTextArrivesHtmlEncoded()
    {
        var doctor = new User { FullName = "<b>Tom & Jerry</b>", Email = "tom@example.com" };
        var order = new OrderResponseDto { OrderNumber = "ORD-1", Notes = "<script>x</script>", Items = { new OrderItemResponseDto { ProductName = "A & B" } } };

        Assert.True(await Service().SendOrderSuccessEmailAsync(null, doctor, order));

        var body = Body(Assert.Single(_smtp.ReceivedEmail));
        Assert.Contains("&lt;b&gt;Tom &amp; Jerry&lt;/b&gt;", body);
        Assert.Contains("&lt;script&gt;x&lt;/script&gt;", body);
        Assert.Contains("A &amp; B", body);
        Assert.DoesNotContain("<b>Tom", body);
        Assert.DoesNotContain("<script>", body);
    }
}
