/*
 * Stand-in for the Windows-only certificate picker dialog (X509Certificate2UI), which this
 * headless Linux machine has no desktop to show. It behaves as a picker the user closes without
 * choosing: the selection is empty, and the caller goes on as after a cancel.
 */
namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection = 0,
        MultiSelection = 1
    }

    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
            => new X509Certificate2Collection();
    }
}
