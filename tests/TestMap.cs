using FluentNHibernate.Mapping;

namespace Torritix.SupportAssist.Client.DataStore.Tests
{
    /// <summary>Entity the tests store</summary>
    public class TestEntity
    {
        /// <summary>
        /// Identifier given by the database
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Stored text
        /// </summary>
        public virtual string Name { get; set; }
    }

    /// <summary>Mapping of <see cref="TestEntity"/> handed to the unit of work</summary>
    public class TestMap : ClassMap<TestEntity>
    {
        /// <summary>
        /// Map the identifier and the text column
        /// </summary>
        public TestMap()
        {
            Id(x => x.Id);
            Map(x => x.Name);
        }
    }
}
