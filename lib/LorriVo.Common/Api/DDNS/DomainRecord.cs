namespace LorriVo.Common.Api.DDNS
{
    public enum DomainRecordType
    {
        A,
        AAAA,
    }

    /// <summary>A DNS record a dynamic DNS service keeps for the user; the zone and record ids are
    /// those of services that update records by id.</summary>
    public sealed class DomainRecord
    {
        public DomainRecord(DomainRecordType type, string hostName, string? zoneId = null, string? recordId = null)
        {
            Type = type;
            HostName = hostName;
            ZoneId = zoneId;
            RecordId = recordId;
        }

        public DomainRecordType Type { get; }

        public string HostName { get; }

        public string? ZoneId { get; }

        public string? RecordId { get; }
    }
}
