/*
 * One instance with a settable label, version and connection details.
 */
using System;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	public interface ICmcInstance
	{
		string Label { get; set; }
		string Version { get; set; }
		CmcConnectionBrief ConnectionDetails { get; set; }

	}
}
