/*
 * Enumerates five log output targets, the last being None.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace CysaVik  
{
  public enum LogDestination
  {
    File,
    EventViewer,
    Console,
    Debug,
    None
  }
}
