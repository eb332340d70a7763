internal abstract class Bootstrap
{
    internal abstract class EntryHost
    {
        [global::System.Diagnostics.DebuggerStepThroughAttribute()]
        private static void NewMainMethod(string[] args)
        {
            global::Mcg.StartupCodeTrigger.Initialize();
            global::PelteTec.Program.Main(args);
        }
    }
}
