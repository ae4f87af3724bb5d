using Utils;

namespace Factory.Base
{
    /// <summary>
    /// A process that the OS module starts for a program.
    /// </summary>
    public interface IProcess
    {
        void Start();

        void Kill();

        bool IsRunning { get; }

        string WorkingDirectory { get; }
    }

    /// <summary>
    /// What a frontend shows of a configured program.
    /// </summary>
    public class ProgramInfo
    {
        public int Id;
        public bool Autostart;
        public string Name;
        public string Version;
        public string ThumbnailUrl;
        public LicenceInfo LicenceInfo;
    }

    public enum ProgramUpdateStatus
    {
        Idle,
        Pending,
        Updating,
        Failure
    }

    public enum ProgramRunningStatus
    {
        NotRunning,
        ProgramRunning,
        ThirdPartyProgramRunning,
        Running
    }
}
