using System.Runtime.CompilerServices;

// Core (DesktopClient.Tray) calls LoginResource.Logout, which is internal.
[assembly: InternalsVisibleTo("DesktopClient.Tray")]
