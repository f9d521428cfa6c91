/*
 * Named global settings: read or write a whole Global, or a bool state or date under a name.
 */
using Lannoto.Contracts.Data.Config;
using System;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  public interface IGlobals
  {
    #region Public methods

    Global Get(string name);


    bool GetState(string name);


    DateTime? GetDate(string name);
    

    void Set(Global value);


    void Set(string name, bool state);


    void Set(string name, DateTime date);


    void Delete(string name);


    #endregion
  }
}
