/*
 * Identifiable record for one snapshot: ID, name, index, config file path, Vsv and Bin strings,
 * and the VirtualDisk list of its drives, which stays null unless set.
 */
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.HostManagement
{
  public class VirtualMachineSnapshot : IIdentifiable
  {
    public string ID { get; set; }
    public string Name { get; set; }

    public int Index { get; set; }
    public string ConfigFilePath { get; set; }
    public string Vsv { get; set; }
    public string Bin { get; set; }
    public List<VirtualDisk> Drives { get; set; }
  }
}
