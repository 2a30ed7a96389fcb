using System.Globalization;
using Lantevel.Client.Api;
using PELRELOR.Backend.Stub;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Tests.Online;

/// <summary>A Probe Copilot turn against the backend stand-in's credit check and AI proxy.</summary>
[Collection(nameof(OnlineApp))]
public sealed class AIAssistantTests
{
    [Fact]
    public async Task RefusedWhileUnpaidThenAnswersAndChargesAfterAGrant()
    {
        await using var server = await BackendStub.StartAsync(new BackendStubOptions { HttpPort = 0, HttpsPort = 0 });
        await using var app = new OnlineApp(server);
        await app.SignInAsync();
        var chat = app.Get<AIAssistantVM>();

        chat.InputText = "Which baud rate fits?";
        await chat.SendMessageCommand.ExecuteAsync(null).WaitAsync(OnlineApp.Timeout);
        // With no credits, the first turn must be refused with the resource's message.
        Assert.Equal(Resource.InsufficientCashError, chat.Messages[^1].Message);

        // The grant happens in-process; no payment step is involved.
        server.GrantCredits(10);
        chat.InputText = "Which port is open?";
        await chat.SendMessageCommand.ExecuteAsync(null).WaitAsync(OnlineApp.Timeout);

        Assert.Equal("Echo: Which port is open?", chat.Messages[^1].Message);
        var balance = (await app.Get<IProjectApiService>().GetUserWithAdsViewAsync()).Cash;
        // Below 10 shows that the second turn was charged; the lower bound 0 rules out a negative
        // balance.
        Assert.InRange(balance, 0m, 9.999m);
        // Formatted with the current culture, as the view model formats UsageText.
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Resource.Tool_RemainingCredits, balance), chat.UsageText);
    }
}
