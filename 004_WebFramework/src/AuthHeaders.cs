/// <summary>
/// Selects which headers ServiceClient.AppendHeaders adds to the current outgoing message.
/// </summary>
internal enum AuthHeaders {
    Authentication = 0,
    IsInternalTest = 1
}
