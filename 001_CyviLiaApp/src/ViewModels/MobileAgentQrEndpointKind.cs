/*
 * Tells apart two endpoint kinds, Local and Cloud, for the mobile agent QR code.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows;
using CyviLia.App.Models;
using CyviLia.App.Services;
using Microsoft.Data.SqlClient;
using QRCoder;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace CyviLia.App.ViewModels;

internal enum MobileAgentQrEndpointKind
{
    Local,
    Cloud
}
