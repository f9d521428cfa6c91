/*
 * Builds test connection object paths under TestConnection/<root folder>/. Each object gets a new
 * random GUID subfolder, so calls with the same time still get distinct paths, and the given time
 * goes into the filename.
 */
using System;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public class TestConnectionPathProvider
    {
        public readonly string TestConnectionFolder;

        public TestConnectionPathProvider(LocationOperationDescriptor sessionDescriptor)
        {
            TestConnectionFolder = PathHelpers.Combine("TestConnection", sessionDescriptor.RootFolderName) + "/";
        }

        public string GetTestConnectionObjectPath(DateTime dateTimeUtc)
        {
            return PathHelpers.Combine(TestConnectionFolder, Guid.NewGuid().ToString("N"), "TC_" + dateTimeUtc.ToString("yyyyMMdd'T'HHmmssK") + ".bin");
        }
    }
}
