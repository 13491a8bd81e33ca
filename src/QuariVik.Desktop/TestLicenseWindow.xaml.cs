/*
 * Shows the key prompt for beta or test access and settles on an accepted activation. When the
 * window loads, it reads the saved state from the store. In manage mode it only puts the saved key
 * in the box; otherwise it validates a saved activation with the server and closes the dialog if
 * the server accepts it. Activate sends the typed key, saves the returned activation and accepts
 * it. Accept records ActiveState and sets DialogResult, so a caller reads ActiveState after
 * ShowDialog returns true.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace QuariVik.Desktop;

/// <summary>
/// Asks for a beta or test key and activates it with the licence server. A saved activation is
/// checked at once and, when the server agrees, the window closes without waiting for the user.
/// </summary>
public partial class TestLicenseWindow : Window
{
    private readonly TestLicenseStore store;
    private readonly bool manage;
    private readonly string access;
    /// <summary>
    /// Null until the Loaded handler has read or replaced the saved state; ActivateKey returns at
    /// once while it is still null.
    /// </summary>
    private TestLicenseState? state;

    internal TestLicenseWindow(bool manage, bool beta)
    {
        InitializeComponent();
        this.manage = manage;
        access = beta ? "beta" : "test";
        store = new TestLicenseStore(beta);
        Client = new TestLicenseClient(beta);
        Title = beta ? "QuariVik - Beta access" : "QuariVik - Test access";
        Prompt.Text = $"Enter your QuariVik {access} key, then select Activate.";
        Loaded += async (_, _) => await CheckSavedLicenseAsync();
    }

    internal TestLicenseClient Client { get; }

    /// <summary>
    /// The state the licence server last accepted.
    /// </summary>
    internal TestLicenseState? ActiveState { get; private set; }

    private async Task CheckSavedLicenseAsync()
    {
        try { state = store.Load(); }
        catch (Exception exception) when (exception is CryptographicException or InvalidDataException or JsonException or IOException)
        {
            // The unreadable file is replaced when a key is activated.
            state = TestLicenseStore.NewState();
            Status.Text = $"Your saved {access} key couldn’t be read. Enter your key.";
            return;
        }
        if (manage)
        {
            KeyBox.Text = state.Key ?? "";
            return;
        }
        // With no saved activation the window just waits for the user to enter a key.
        if (!state.HasActivation) return;
        // The button stays off during the check so a click cannot start an activation at the same
        // time; the finally block turns it back on whatever the outcome.
        ActivateButton.IsEnabled = false;
        Status.Text = $"Checking your {access} key…";
        try
        {
            await Client.ValidateAsync(state);
            Accept(state);
        }
        catch (TestLicenseRejectedException) { Status.Text = $"Your saved {access} key is no longer active. Enter a key."; }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            Status.Text = $"QuariVik couldn’t verify your {access} key. Check your internet connection, then select Activate.";
            // The saved key goes in the box so that Activate can retry it as it is.
            KeyBox.Text = state.Key ?? "";
        }
        finally { ActivateButton.IsEnabled = true; }
    }

    private async void ActivateKey(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            Status.Text = $"Enter your {access} key first.";
            return;
        }
        if (state is null) return;
        ActivateButton.IsEnabled = false;
        Status.Text = "Activating…";
        try
        {
            // The returned copy carries the typed key and the server's instance id. It is saved
            // before Accept so the next start can validate it; a failed save throws
            // CryptographicException, which is reported below.
            var activated = await Client.ActivateAsync(state, key);
            store.Save(activated);
            Accept(activated);
        }
        catch (TestLicenseRejectedException) { Status.Text = $"This {access} key isn’t active. Check it and try again."; }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            Status.Text = "QuariVik couldn’t reach the licence server. Check your internet connection and try again.";
        }
        catch (CryptographicException exception) { Status.Text = "QuariVik couldn’t save the key. " + exception.Message; }
        finally { ActivateButton.IsEnabled = true; }
    }

    private void Accept(TestLicenseState accepted)
    {
        // A check that finishes after the user cancelled must not reopen the question.
        if (!IsVisible) return;
        ActiveState = accepted;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
