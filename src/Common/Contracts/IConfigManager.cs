namespace IXVEVO.Common.Contracts
{
    /// <summary>
    /// The app's settings. The installs keep it but read none of it.
    /// </summary>
    public interface IConfigManager
    {
    }
}
