/*
 * Declares a connection contract: initialization with optional protocol and country lists,
 * Connect, and CanConnect.
 */
using System.Collections.Generic;
using Atom.Core.Models;

namespace Lanratra.VPN.Interfaces
{
    public interface IConnection
    {
        void Initialize(List<Protocol> protocols = null, List<Country> countries = null);

        void Connect();

        bool CanConnect { get; }
    }
}
