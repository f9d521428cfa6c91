/*
 * Reads, stores and deletes the single data verification setting; Get takes no id.
 */
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories;

public interface IDataVerificationSettings
{
    DataVerificationSetting Get();
    void Set(DataVerificationSetting dataVerificationSetting);
    void Delete(string dataVerificationSettingId);
}
