namespace IpPbxImportRR
{
    internal static class Program
    {
        private static int Main()
        {
            // Lets the trace source of ImportRR read its listeners from App.config.
            System.Diagnostics.TraceConfiguration.Register();
            using (ImportRR importRR = new ImportRR())
            {
                return importRR.Run();
            }
        }
    }
}
