/*
 * Disposable store with an initialize step and save and load of one TerminalSetting entity.
 */
using System;
using Brarovo.Front.Api.Arrivals.Storage.Contracts.Entities;

namespace Brarovo.Front.Api.Arrivals.Storage
{
    public interface IDataContext : IDisposable
    {
        void Initialize();

        void SaveSettings(TerminalSetting settings);

        TerminalSetting GetSettings();
    }
}
