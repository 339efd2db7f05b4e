/*
 * Holds bookkeeping for one wrapper, such as borrow and return times, request info and error text,
 * and on disposal releases its nested runtime information.
 */
using System;
using static Eco.Handles.DefaultEcoSpace;
using Eco.Services;

namespace TurnKeyEcoSpaceWithModelFromServer
{
  public class TurnKeyEcoSpaceWrapperRuntimeInformation:EcoRuntimeInformation
  {
    public int WrapperNumber;
    public bool ModelHasSysUser;
    public TurnKeyEcoSpaceRequestInfo LastRequestInfo;
    public string CodeDressInfo;
    public string ChecksumInfo;
    public DateTime Created;
    public DateTime LastBorrowed;
    public DateTime LastBorrowedAgain;
    public DateTime LastReturned;
    public DateTime? ReserveForSessionUntil;
    public string AsyncErrors;
    public DefaultEcoSpaceRuntimeInformation DefaultEcoSpaceRuntimeInformation;
    public DebugSettingsStack UsedSettings;

    private bool disposedValue;

    protected override void Dispose(bool disposing)
    {
      // The flag makes every Dispose call after the first do nothing.
      if (!disposedValue)
      {
        // Only the managed path disposes the nested information, but both paths clear
        // UsedSettings.
        if (disposing)
        {
          DefaultEcoSpaceRuntimeInformation?.Dispose();
          DefaultEcoSpaceRuntimeInformation = null;
        }
        UsedSettings = null;
        disposedValue = true;
      }
    }
  }
}
