/*
 * Launches the UI on a separate thread set to single-threaded apartment mode, which COM-based UI
 * components need.
 */
namespace ModManager.UILauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            var thread = new System.Threading.Thread(Start);
            // This must come before Start, because a thread's apartment state cannot change once
            // it is running.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }
        static void Start() => UI.UIControl.LaunchUI();
    }
}
