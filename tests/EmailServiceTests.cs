using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorveLia_Models.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using netDumbster.smtp;
using ObneVex.Services;
using Xunit;

namespace ObneVex.Tests;

public class EmailServiceTests
{
    [Fact]
    public async Task OtpEmailGoesToTheUserWithTheCode()
    {
        using var server = SimpleSmtpServer.Start();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AuthSettings:EnableSmsEmail"] = "true",
            ["EmailSettings:Host"] = "localhost",
            ["EmailSettings:Port"] = server.Configuration.Port.ToString(),
            ["EmailSettings:From"] = "noreply@example.com",
        }).Build();
        var service = new EmailService(configuration, NullLogger<EmailService>.Instance, null!, new HttpContextAccessor());

        var sent = await service.SendOtpEmailAsync(new User { Email = "asha@example.com", FullName = "Asha" }, "482913");

        Assert.True(sent);
        var mail = Assert.Single(server.ReceivedEmail);
        Assert.Equal("asha@example.com", Assert.Single(mail.ToAddresses).Address);
        Assert.Contains("482913", mail.MessageParts[0].BodyData);
    }
}
