using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// Interface for DataVerificationSettings class.
  /// Provides methods to manage global Lannoto data verification settings.
  /// </summary>
  public interface IDataVerificationSettings
  {
    #region Public methods

    /// <summary>
    /// Gets (Loads) Lannoto DataVerificationSetting
    /// </summary>
    DataVerificationSetting Get();


    /// <summary>
    /// Updates Lannoto DataVerificationSetting.
    /// </summary>
    void Set(DataVerificationSetting dataVerificationSetting);


    /// <summary>
    /// Deletes Lannoto DataVerificationSetting with given Id.
    /// </summary>
    void Delete(string dataVerificationSettingId);

    #endregion
  }
}
