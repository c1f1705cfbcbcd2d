/*
 * A plain List of RpcServerRoute entries with no added members.
 */
using System.Collections.Generic;

namespace TelriLin.Contracts.Rpc
{
    public class RpcServerRoutes : List<RpcServerRoute>
    {
    }
}
