/*
 * Disposable storage contract with an Initialize step and methods that save and read back a
 * TerminalSetting.
 */
using Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities;
using System;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public interface IDataContext : IDisposable
    {
        void Initialize();
        void SaveSettings(TerminalSetting settings);
        TerminalSetting GetSettings();
    }
}
