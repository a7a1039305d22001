// Stand-in for the wyDay.Controls library (AutomaticUpdater, not served here): the updater
// program and its update server are absent, so a check always reports CheckingFailed.
#pragma warning disable CS0067 // events kept for callers; this stand-in never raises most of them

namespace wyDay.Controls
{
    /// <summary>
    /// Imitates the wyDay.Controls updater types, except that Initialize, AppLoaded and InstallNow
    /// do nothing, and ForceCheckForUpdate never contacts an update server: it raises
    /// CheckingFailed at once with a message naming ServiceName and returns false.
    /// </summary>
    public enum UpdateType { Automatic, CheckAndDownload, OnlyCheck, DoNothing }

    public enum UpdateStepOn { Nothing, Checking, DownloadingUpdate, ExtractingUpdate, UpdateAvailable, UpdateDownloaded, UpdateReadyToInstall }

    public class SuccessArgs : EventArgs
    {
        public string Version { get; set; }
    }

    public class FailArgs : EventArgs
    {
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
    }

    public delegate void SuccessHandler(object sender, SuccessArgs e);
    public delegate void FailHandler(object sender, FailArgs e);

    public class AutomaticUpdaterBackend
    {
        public string GUID { get; set; }
        public UpdateType UpdateType { get; set; }
        public string ServiceName { get; set; }
        public string Arguments => string.Empty;
        public UpdateStepOn UpdateStepOn { get; private set; } = UpdateStepOn.Nothing;

        public event EventHandler ReadyToBeInstalled, UpdateAvailable, CloseAppNow, ClosingAborted, Cancelled;
        public event SuccessHandler UpdateSuccessful, UpToDate;
        public event FailHandler CheckingFailed, DownloadingFailed, ExtractingFailed, UpdateFailed;

        public void Initialize() { }
        public void AppLoaded() { }
        public void InstallNow() { }

        public bool ForceCheckForUpdate()
        {
            CheckingFailed?.Invoke(this, new FailArgs
            {
                ErrorTitle = "Atualizador indisponível",
                ErrorMessage = $"O programa atualizador (wyUpdate) do serviço {ServiceName} e o seu servidor de atualizações não estão disponíveis nesta máquina."
            });
            return false;
        }
    }
}
