/*
 * Label, version and connection details of an instance, all read-write.
 */
using System;

namespace Lannoto.UI.Service.Interface.Dto {

	public interface ICmcInstance {

		string Label { get; set; }

		string Version { get; set; }

		CmcConnectionBrief ConnectionDetails { get; set; }

	}

}
