/*
 * Passes the data service's authentication and admin flags through to the tray. LogOff checks
 * IsAuth first, so calling it while signed out does nothing.
 */
namespace Informer.Core
{
    public class TrayModel
    {
        private readonly IPublishService _publishService;
        private readonly IDataService _dataService;

        public TrayModel(IPublishService publish, IDataService dataService)
        {
            _publishService = publish;
            _dataService = dataService;
        }

        public void LogOff()
        {
            if (IsAuth())
                _dataService.LogOff();
        }

        public bool IsAuth()
        {
            return _dataService.IsAuth;
        }

        public bool IsAdmin()
        {
            return _dataService.IsAdmin;
        }
    }
}
