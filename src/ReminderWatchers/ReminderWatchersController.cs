/*
 * Groups the reminder watchers and popup firing so the service can start and stop them together
 * and restart single parts. Each part is created along with the controller, which the service
 * builds once in its static constructor. StartAll and StopAll therefore act on the same instances
 * every time.
 */
namespace CleanMyPCService.ReminderWatchers
{
    public class ReminderWatchersController
    {
        private BrowsersWatcher bWatcher = new BrowsersWatcher();
        private AutorunWatcher autorunWatcher = new AutorunWatcher();
        private RecycledFilesWatcher recycledFilesWatcher = new RecycledFilesWatcher();
        private RegistryErrorsWatcher registryErrorsWatcher = new RegistryErrorsWatcher();
        private RegularCleanWatcher regularCleanWatcher = new RegularCleanWatcher();
        private PopupFiring popupsFiring = new PopupFiring();

        public ReminderWatchersController()
        {
        }

        public void StartAll()
        {
            bWatcher.Start();
            autorunWatcher.Start();
            recycledFilesWatcher.Start();
            registryErrorsWatcher.Start();
            regularCleanWatcher.Start();
            popupsFiring.Start();
        }

        public void StopAll()
        {
            bWatcher.Stop();
            autorunWatcher.Stop();
            recycledFilesWatcher.Stop();
            registryErrorsWatcher.Stop();
            regularCleanWatcher.Stop();
            popupsFiring.Stop();
        }

        /// <summary>
        /// Restarts the same watcher by calling Stop and then Start. ChangeForLogon does the same
        /// for popup firing.
        /// </summary>
        public void ChangeForActivated()
        {
            regularCleanWatcher.Stop();
            regularCleanWatcher.Start();
        }

        public void ChangeForLogon()
        {
            popupsFiring.Stop();
            popupsFiring.Start();
        }

        public void ClosePopupWindows()
        {
            popupsFiring.ClosePopups();
        }
    }
}
