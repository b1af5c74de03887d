// Stand-in for the data-prep engine's value types: enums, column selectors and data source values,
// each holding only what the two libraries pass in or read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine
{
    public enum FileEncoding
    {
        UTF8,
        ASCII,
        ISO88591,
        UTF16,
        UTF32,
        ANSI,
    }

    public enum PromoteHeadersMode
    {
        MultipleFilesWithSameHeaders,
        FromFirstFile,
        MultipleFilesWithDifferentHeaders,
        NoHeaders,
    }

    public enum FieldType
    {
        String,
        Boolean,
        Double,
        Long,
        StreamInfo,
        DateTime,
    }

    public enum ColumnsSelectorType
    {
        SelectedColumn,
        StaticList,
        ColumnNameRegex,
    }

    public class ColumnsSelector
    {
        public ColumnsSelectorType Type { get; private set; }
        public List<string> Columns { get; private set; }
        public string Pattern { get; private set; }
        public bool IgnoreCase { get; private set; }
        public bool InvertSelection { get; private set; }

        public static ColumnsSelector Create(string columnName)
        {
            return new ColumnsSelector { Type = ColumnsSelectorType.SelectedColumn, Columns = new List<string> { columnName } };
        }

        public static ColumnsSelector Create(IEnumerable<string> columnNames)
        {
            return new ColumnsSelector { Type = ColumnsSelectorType.StaticList, Columns = columnNames.ToList() };
        }

        public static ColumnsSelector Create(bool ignoreCase, string pattern, bool invertSelection)
        {
            return new ColumnsSelector { Type = ColumnsSelectorType.ColumnNameRegex, Pattern = pattern, IgnoreCase = ignoreCase, InvertSelection = invertSelection };
        }

        public string GetSelectedColumn()
        {
            if (Type != ColumnsSelectorType.SelectedColumn)
            {
                throw new InvalidOperationException("Only a single column selector has a selected column.");
            }

            return Columns[0];
        }
    }

    public enum DataSourceTarget
    {
        AzureBlob,
        AzureDataLake,
        AzureDataLakeGen2,
        HTTP,
        LocalFileSystem,
    }

    public class DataSourcePropertyValue
    {
        public DataSourcePropertyValue(DataSourceTarget target, IEnumerable<ResourceDetails> resourceDetails)
        {
            Target = target;
            ResourceDetails = resourceDetails.ToList();
        }

        public DataSourceTarget Target { get; }
        public List<ResourceDetails> ResourceDetails { get; }
    }

    public abstract class ResourceDetails
    {
        protected ResourceDetails(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    // The credentials that the real details carry are not kept: nothing here reaches a store.
    public class AzureBlobResourceDetails : ResourceDetails
    {
        public AzureBlobResourceDetails(string path, string sas, string storageAccountName, string storageAccountKey) : base(path)
        {
        }
    }

    public class AzureDataLakeResourceDetails : ResourceDetails
    {
        public AzureDataLakeResourceDetails(string path, string credential) : base(path)
        {
        }
    }

    public class ADLSGen2ResourceDetails : ResourceDetails
    {
        public ADLSGen2ResourceDetails(string path, string credential) : base(path)
        {
        }
    }

    public class HttpResourceDetails : ResourceDetails
    {
        public HttpResourceDetails(string path) : base(path)
        {
        }
    }

    public class LocalResourceDetails : ResourceDetails
    {
        public LocalResourceDetails(string path) : base(path)
        {
        }
    }
}

namespace Microsoft.DataPrep.Common
{
    public class DatastoreValue
    {
        public DatastoreValue(string subscription, string resourceGroup, string workspaceName, string datastoreName, string path)
        {
            Subscription = subscription;
            ResourceGroup = resourceGroup;
            WorkspaceName = workspaceName;
            DatastoreName = datastoreName;
            Path = path;
        }

        public string Subscription { get; }
        public string ResourceGroup { get; }
        public string WorkspaceName { get; }
        public string DatastoreName { get; }
        public string Path { get; }
    }
}
