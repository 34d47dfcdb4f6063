/*
 * Drives the account flow through the program's own services and screens, using the shared App
 * fixture. One test checks that a signed-out, reset workspace renders the sign-in screen. The
 * other takes an account from sign-up through a wrong-password login, a password reset by e-mailed
 * code, profile and password changes, deletion and restore. Both tests share the fixture's single
 * app, so each begins by logging out or by signing up a fresh owner.
 */
using ElbeDor.Services;

namespace ElbeDor.Tests;

[Collection("App")]
public class AccountTests(AppFixture app)
{
    [Fact]
    public async Task Start_opens_to_the_sign_in_screen()
    {
        app.Get<AuthService>().Logout();
        await app.Get<WorkspaceOrchestrator>().ResetAsync();
        await using var ctx = app.Render();
        var cut = ctx.Render<Components.Routes>();
        cut.WaitForAssertion(() => Assert.Contains("Увійти в систему", cut.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Account_registers_signs_in_resets_and_restores()
    {
        var auth = app.Get<AuthService>();
        var email = await app.SignUpAsync();
        Assert.True(auth.IsAuthenticated);
        Assert.True(app.Get<TenantProvider>().HasCloudTenant);
        var companies = app.Get<CompanyService>();
        Assert.Empty(await companies.GetCompaniesAsync());
        Assert.NotEmpty(await companies.GetAllKvedsAsync());

        auth.Logout();
        // A wrong password must throw InvalidOperationException, not just leave the user signed
        // out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.LoginAsync(email, "wrong-pass"));
        await auth.ForgotPasswordAsync(email);
        await auth.ResetPasswordAsync(email, await app.CodeForAsync(email), "newpass1");
        Assert.True(auth.IsAuthenticated);

        await auth.UpdateProfileAsync("Коваленко Ольга Петрівна", "ТОВ «Світанок»");
        var profile = await auth.GetProfileAsync();
        Assert.Equal(("Коваленко Ольга Петрівна", "ТОВ «Світанок»"), (profile.FullName, profile.CompanyName));
        await auth.ChangePasswordAsync("newpass1", "newpass2");
        auth.Logout();
        await auth.LoginAsync(email, "newpass2");

        await auth.DeleteAccountAsync();
        Assert.False(auth.IsAuthenticated);
        // Login still succeeds after deletion, but the account stays flagged as pending deletion
        // until RestoreAccountAsync clears the flag.
        await auth.LoginAsync(email, "newpass2");
        Assert.True(auth.IsPendingDeletion);
        await auth.RestoreAccountAsync();
        Assert.False(auth.IsPendingDeletion);
    }
}
