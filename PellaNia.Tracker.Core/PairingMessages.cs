/*
 * Turns a pairing failure reason code into a message for the user. Any reason starting with
 * "unreachable" is shown as a connection problem, and unknown codes show the raw reason.
 */
namespace PellaNia.Tracker.Core;

public static class PairingMessages
{
    public static string For(string reason) => reason switch
    {
        "bad_code" => "That code is not valid. A code works once and lasts 10 minutes. Get a new one on the Tracker page of the website.",
        "name_missing" => "This computer needs a name.",
        "too_many_attempts" => "Too many tries. Wait a minute and try again.",
        "invalid_request" => "The code was not in the right form. It is 8 letters and numbers, like K7QM-2XR9.",
        _ when reason.StartsWith("unreachable") => "Could not reach the website. Check your internet connection and try again.",
        _ => $"Pairing failed ({reason}).",
    };
}
