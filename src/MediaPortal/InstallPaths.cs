using Microsoft.Win32;

namespace MediaPortal.Plugins
{
  /// <summary>
  /// Finds the TV server's folders in the registry.
  /// </summary>
  public class InstallPaths
  {
    #region Public fields
    /// <summary>
    /// The TV server's user folder; NOT_FOUND until GetInstallPaths finds it.
    /// </summary>
    public string TV_USER_FOLDER = "NOT_FOUND";
    #endregion

    /// <summary>
    /// Reads TV_USER_FOLDER from the value TV_USER_FOLDER of HKEY_LOCAL_MACHINE\SOFTWARE\TvService; a
    /// missing key or value leaves it as it was.
    /// </summary>
    public void GetInstallPaths()
    {
      object folder = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TvService", "TV_USER_FOLDER", null);
      if (folder != null)
      {
        TV_USER_FOLDER = folder.ToString();
      }
    }
  }
}
