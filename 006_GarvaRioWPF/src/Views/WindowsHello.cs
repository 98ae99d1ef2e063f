using System;
using System.Threading.Tasks;

namespace GarvaRio.WPF.Views;

/// <summary>
/// Windows Hello confirmation via the Windows Runtime
/// <c>UserConsentVerifier</c>, called reflectively so the app still runs where
/// the type can't be resolved (the checks then return false).
/// </summary>
internal static class WindowsHello
{
    private const string VerifierTypeName =
        "Windows.Security.Credentials.UI.UserConsentVerifier, Windows.Security.Credentials.UI, ContentType=WindowsRuntime";

    /// <summary>Whether Windows Hello can currently verify this user.</summary>
    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            // Type.GetType returns null instead of throwing when the type can't be resolved. That
            // is the "not available" path.
            var type = Type.GetType(VerifierTypeName);
            if (type is null)
            {
                return false;
            }

            var op = type.GetMethod("CheckAvailabilityAsync")?.Invoke(null, null);
            if (op is null)
            {
                return false;
            }

            var status = await AsOperationAsync(op);
            return status is not null && Convert.ToInt32(status) == 0; // Available
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Asks for a Hello verification; true when the user completes it.</summary>
    public static async Task<bool> VerifyAsync(string message)
    {
        try
        {
            var type = Type.GetType(VerifierTypeName);
            if (type is null)
            {
                return false;
            }

            // The overload is chosen by its single string parameter. A missing method gives null
            // and so false.
            var op = type.GetMethod("RequestVerificationAsync", new[] { typeof(string) })
                ?.Invoke(null, new object?[] { message });
            if (op is null)
            {
                return false;
            }

            var status = await AsOperationAsync(op);
            return status is not null && Convert.ToInt32(status) == 0; // Verified
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Adapts an IAsyncOperation without a .NET Task bridge by polling Status.</summary>
    private static async Task<object?> AsOperationAsync(object operation)
    {
        var type = operation.GetType();
        var statusProp = type.GetProperty("Status");
        var getResults = type.GetMethod("GetResults");
        // An object without Status or GetResults is not treated as an operation, and the null
        // result makes callers return false.
        if (statusProp is null || getResults is null)
        {
            return null;
        }

        // 600 polls of 100 ms give about 60 seconds. The loop exits as soon as Status leaves 0.
        for (var i = 0; i < 600; i++) // ~60s ceiling
        {
            if (Convert.ToInt32(statusProp.GetValue(operation)) != 0) // 0 = Started
            {
                break;
            }
            await Task.Delay(100);
        }

        // A timeout that is still running, an error or a cancellation all give null, which callers
        // read as false.
        return Convert.ToInt32(statusProp.GetValue(operation)) == 1 // 1 = Completed
            ? getResults.Invoke(operation, null)
            : null;
    }
}
