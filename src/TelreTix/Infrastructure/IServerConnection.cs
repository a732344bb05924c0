/*
 * Declares a server connection contract: two read-only properties, a ConversionJob event, and four
 * void methods that take an AgentStatus, a ConversionJob or nothing.
 */
using System;
using TelreTix.Models;

namespace TelreTix.Infrastructure
{
    internal interface IServerConnection
    {
        bool Bagli { get; }
        string DurumMetni { get; }

        event Action<ConversionJob> IsGeldi;

        void Baslat(AgentStatus durum);
        void DurumBildir(AgentStatus durum);
        void IsDurumuBildir(ConversionJob is_);
        void Durdur();
    }
}
