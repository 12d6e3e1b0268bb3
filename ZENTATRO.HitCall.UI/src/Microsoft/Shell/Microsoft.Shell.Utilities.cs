namespace Microsoft.Shell {
    using System.Collections.Generic;

    // When a secondary application instance gets activated by Windows because the user tried
    // to launch another instance of the primary application, the activated instance can implement
    // this interface to process command line arguments and/or do other handling that may be appropriate
    // when a user tries to restart the application instead of switching to the already running instance.
    // This interface is normally implemented on the Application object.
    public interface ISingleInstanceApp
    {
        // Process the command line arguments that the user entered when they restarted the program. Return true to force
        // the primary instance of the application to activate itself; false to allow Windows to handle the activation.
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
