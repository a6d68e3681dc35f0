/*
 * Contract exposing the current settings, with load, save and startup-apply operations.
 */
using ElteVo.Core.Models;

namespace ElteVo.Core.Services
{
    public interface ISettingsService
    {
        AppSettings CurrentSettings { get; }
        void LoadSettings();
        void SaveSettings();
        void ApplyStartupSettings();
    }
}
