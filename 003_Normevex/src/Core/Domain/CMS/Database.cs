/*
 * Describes one connection to a data source (server, database name, credentials, connection string
 * and a DatabaseType) as a Record that is written through protobuf and data contracts. Type is not
 * a protobuf field itself; TypeId carries it as an int in field 8. The flag properties and the
 * DataSourceType getter classify the record from its type, server name, database file extension
 * and connection-string scheme, and GetConnectionType maps that classification to a
 * ConnectionType. Equality and hashing look only at server name, database name and type.
 */
using Normevex.Client.CMS.ViewModels;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DataTranslator = Normevex.Core.DataTranslator.MediaBase;

namespace Normevex.Core.Domain.CMS
{
    [ProtoContract]
    public class Database : Record
    {
        /// <summary>
        /// IsReport compares the server name to this with ==, which is ordinal and case-sensitive,
        /// so "report" does not match.
        /// </summary>
        public const string ReportHeader = "Report";
        public const string DataHeader = "Data File";
        public const string RemotePlaceholderHeader = "RemotePlaceholder";

        private string serverName = string.Empty;
        private string databaseName = string.Empty;
        private string domainName = string.Empty;
        private string userName = string.Empty;
        private string password = string.Empty;
        private string connectionString = string.Empty;
        private DatabaseType type;
        public bool isActive;

        /// <summary>
        /// The underlying database server
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public string ServerName
        {
            get => serverName;
            set => Set(ref serverName, value);
        }

        /// <summary>
        /// The specific data this entity points to
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public string DatabaseName
        {
            get => databaseName;

            set => Set(ref databaseName, value);
        }

        /// <summary>
        /// The domain name used to access <see cref="ServerName"/>
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public string DomainName
        {
            get => domainName;
            set => Set(ref domainName, value);
        }

        /// <summary>
        /// The user name used to access <see cref="ServerName"/>
        /// </summary>
        [DataMember]
        [ProtoMember(4)]
        public string UserName
        {
            get => userName;
            set => Set(ref userName, value);
        }

        /// <summary>
        /// The password used to access <see cref="ServerName"/>
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public string Password
        {
            get => password;
            set => Set(ref password, value);
        }

        [SubSonicIgnore]
        public bool IsReport => serverName == ReportHeader && type == DatabaseType.CMSFILE;
        [SubSonicIgnore]
        public bool IsCurrentValueOnly => type == DatabaseType.OPC;
        /// <summary>
        /// For a CMSFILE record, IsExportData and IsRemoteData split on whether a connection string
        /// is set, so exactly one of them is true; for any other type both are false.
        /// </summary>
        [SubSonicIgnore]
        public bool IsExportData => type == DatabaseType.CMSFILE && connectionString.IsNullOrEmpty();
        [SubSonicIgnore]
        public bool IsRemoteData => type == DatabaseType.CMSFILE && connectionString.IsNotNullOrEmpty();

        /// <summary>
        /// The type of <see cref="Database"/> this entity represents
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public DatabaseType Type
        {
            get => type;
            set => Set(ref type, value);
        }

        /// <summary>
        /// Setting this goes through the Type setter, so a value read from protobuf field 8 passes
        /// through the same Set call as a direct assignment; an integer with no matching enum
        /// member is still stored as the cast.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(8)]
        public int TypeId
        {
            get => (int)Type;
            set => Type = (DatabaseType)value;
        }

        [DataMember]
        [ProtoMember(10)]
        public bool IsActive
        {
            get => isActive;
            set => Set(ref isActive, value);
        }

        [DataMember]
        [ProtoMember(11)]
        public string ConnectionString
        {
            get => connectionString;
            set => Set(ref connectionString, value);
        }

        public DatabaseConnectionStatus ConnectionStatus { get; set; }

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<Database>(this);
        }

        /// <summary>
        /// string.Compare with ignoreCase true uses the current culture, so "SRV" equals "srv";
        /// credentials, connection string and IsActive are ignored, so records that differ only in
        /// those fields are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var record = obj as Database;
            return record != null &&
                   string.Compare(serverName, record.serverName, true) == 0 &&
                   string.Compare(databaseName, record.databaseName, true) == 0 &&
                   type == record.type;
        }

        /// <summary>
        /// Hashes the strings case-insensitively, as Equals compares them, so two equal records
        /// differing only in case hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // A null name adds 0 rather than throwing, and the type adds its enum hash, so the
            // fields combine in a fixed order.
            var hashCode = -1576086711;
            hashCode = hashCode * -1521134295 + (serverName == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(serverName));
            hashCode = hashCode * -1521134295 + (databaseName == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(databaseName));
            hashCode = hashCode * -1521134295 + type.GetHashCode();
            return hashCode;
        }

        public bool UserCanceledConnection { get; set; }

        public ConnectionType GetConnectionType()
        {
            switch(DataSourceType)
            {
                case DataSourceType.Pi:
                    return ConnectionType.OSIPI;

                case DataSourceType.CmsFile:
                case DataSourceType.CmsDb:
                    return ConnectionType.CMSFILE;

                case DataSourceType.Xc:
                case DataSourceType.Hd:
                    return ConnectionType.REMOTE;
                default:
                    return ConnectionType.CMSFILE;
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        [SubSonicIgnore]
        public DataSourceType DataSourceType
        {
            get 
            {
                switch (Type)
                {
                    case DatabaseType.OSIPI:
                        return DataSourceType.Pi;
                    case DatabaseType.CMSFILE:
                        // The extension test runs first, so a database name ending in the CMS DB
                        // extension gives CmsDb even when the connection string has a pipe or tcp
                        // scheme; a null name fails the == true test and falls through.
                        if (DatabaseName?.EndsWith($".{DataTranslator.MediaBase.CMSDBExtension}", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return DataSourceType.CmsDb;
                        }

                        if (ConnectionString?.StartsWith("net.pipe://", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return DataSourceType.Xc;
                        }

                        if (ConnectionString?.StartsWith("net.tcp://", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return DataSourceType.Hd;
                        }

                        // A CMSFILE record whose connection string is empty, null or has any other
                        // scheme ends here.
                        return DataSourceType.CmsFile;

                    // Every type other than OSIPI and CMSFILE, OPC included, has no data source
                    // type.
                    default:
                        return DataSourceType.None;
                }
            }  
        }
    }
}
