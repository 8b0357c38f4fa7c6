/*
 * Stands in for the HES SignalR hubs: appHub (the workstation's hub, here only reachable behind the token
 * check that HubConnectivityChecker probes) and deviceHub, where SignalRRemoteDeviceProxy connects with
 * DeviceId and WorkstationId headers, receives SendRemoteCommand / SendControlRemoteCommand and answers
 * with RemoteCommandResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Valvavan.Stubs.Hes
{
    // The SDK's RemoteCommand, ControlCommand and RemoteCommandResponse on the wire
    public sealed record RemoteCommandPayload(byte[] Data);

    // What came back for a relayed command: the vault's reply data, or the error message the proxy sent
    public sealed record RemoteCommandResult(byte[] Data, string ErrorMessage);

    sealed class AppHub : Hub
    {
    }

    sealed class DeviceHub : Hub
    {
        readonly DeviceConnections _devices;

        public DeviceHub(DeviceConnections devices)
        {
            _devices = devices;
        }

        public override Task OnConnectedAsync()
        {
            string deviceId = Context.GetHttpContext()?.Request.Headers["DeviceId"];
            if (string.IsNullOrEmpty(deviceId))
                Context.Abort();
            else
                _devices.Add(deviceId, Context.ConnectionId);
            return Task.CompletedTask;
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            _devices.Remove(Context.ConnectionId);
            return Task.CompletedTask;
        }

        public HesResponse RemoteCommandResponse(RemoteCommandPayload response, string errorMessage)
        {
            if (!_devices.Complete(Context.ConnectionId, new RemoteCommandResult(response?.Data, errorMessage)))
                return new HesResponse(HesResponse.HesUnknownError, "No remote command is waiting for a response");
            return new HesResponse(HesResponse.Ok, string.Empty);
        }
    }

    // Which connection serves which device, and the relayed commands each connection still owes an answer to (in order)
    sealed class DeviceConnections
    {
        readonly object _lock = new object();
        readonly Dictionary<string, string> _connectionByDevice = new Dictionary<string, string>();
        readonly Dictionary<string, List<TaskCompletionSource<RemoteCommandResult>>> _pending =
            new Dictionary<string, List<TaskCompletionSource<RemoteCommandResult>>>();

        public void Add(string deviceId, string connectionId)
        {
            lock (_lock)
            {
                _connectionByDevice[deviceId] = connectionId;
                _pending[connectionId] = new List<TaskCompletionSource<RemoteCommandResult>>();
            }
        }

        public void Remove(string connectionId)
        {
            List<TaskCompletionSource<RemoteCommandResult>> pending;
            lock (_lock)
            {
                foreach (var device in _connectionByDevice.Where(p => p.Value == connectionId).ToList())
                    _connectionByDevice.Remove(device.Key);
                if (!_pending.Remove(connectionId, out pending))
                    return;
            }
            foreach (var tcs in pending)
                tcs.TrySetException(new InvalidOperationException("The device disconnected from the hub"));
        }

        public bool IsConnected(string deviceId)
        {
            lock (_lock)
                return _connectionByDevice.ContainsKey(deviceId);
        }

        public string GetConnection(string deviceId)
        {
            lock (_lock)
            {
                if (!_connectionByDevice.TryGetValue(deviceId, out var connectionId))
                    throw new InvalidOperationException($"Device {deviceId} is not connected to the hub");
                return connectionId;
            }
        }

        public TaskCompletionSource<RemoteCommandResult> Expect(string connectionId)
        {
            var tcs = new TaskCompletionSource<RemoteCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                if (!_pending.TryGetValue(connectionId, out var list))
                    throw new InvalidOperationException("The device disconnected from the hub");
                list.Add(tcs);
            }
            return tcs;
        }

        public void Forget(string connectionId, TaskCompletionSource<RemoteCommandResult> tcs)
        {
            lock (_lock)
            {
                if (_pending.TryGetValue(connectionId, out var list))
                    list.Remove(tcs);
            }
        }

        public bool Complete(string connectionId, RemoteCommandResult result)
        {
            TaskCompletionSource<RemoteCommandResult> tcs;
            lock (_lock)
            {
                if (!_pending.TryGetValue(connectionId, out var list) || list.Count == 0)
                    return false;
                tcs = list[0];
                list.RemoveAt(0);
            }
            return tcs.TrySetResult(result);
        }
    }
}
