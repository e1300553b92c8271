using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using BoxCar.Core.Models;

namespace BoxCar.Core.Operations;

/// <summary>
/// The fetched log lines for one service from a multi-service <c>docker compose logs</c> read,
/// kept together rather than interleaved.
/// </summary>
/// <param name="Service">The service name.</param>
/// <param name="Lines">That service's lines, oldest first.</param>
public sealed record ServiceLogs(string Service, IReadOnlyList<LogLine> Lines);
