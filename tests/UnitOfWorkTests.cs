/*
 * Exercises the data store through UnitOfWork<TestMap> and the repository it hands out for
 * TestEntity. xUnit builds a new instance of the class for each test, so each test opens its own
 * database file in a fresh temporary folder, and Dispose closes the unit of work and removes that
 * folder afterwards. Most tests follow the same order: BeginTransaction, repository or raw SQL
 * calls, then CommitTransaction or RollbackTransaction, with the result checked by a separate read
 * transaction. The tests also pin down return values, such as affected row counts, false outside a
 * transaction, and the exception types and message prefixes for bad arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Torritix.SupportAssist.Client.DataStore.Tests
{
    /// <summary>Jobs of the data store, each test on its own database file in a temporary folder</summary>
    public class UnitOfWorkTests : IDisposable
    {
        /// <summary>
        /// Created once per test instance, so no two tests share a folder or a database file.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        private readonly string _dbFile;

        private readonly UnitOfWork<TestMap> _unitOfWork;

        public UnitOfWorkTests()
        {
            _dbFile = Path.Combine(_folder, "test.db");
            _unitOfWork = new UnitOfWork<TestMap>(_dbFile);
        }

        public void Dispose()
        {
            // The unit of work is disposed before the folder holding its database file is deleted
            // recursively.
            _unitOfWork.DisposeUnitOfWork();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Fetched anew on each access; RepositoryIsKeptForItsType expects the same object back
        /// every time.
        /// </summary>
        private IRepository<TestEntity> Entities => _unitOfWork.Repository<TestEntity>();

        /// <summary>
        /// Runs the creation in its own transaction and asserts that both begin and commit report
        /// success.
        /// </summary>
        private void Save(params TestEntity[] entities)
        {
            Assert.True(_unitOfWork.BeginTransaction());
            Entities.Create(entities);
            Assert.True(_unitOfWork.CommitTransaction());
        }

        /// <summary>
        /// Reads in a transaction of its own and sorts the names, so assertions don't depend on the
        /// order rows come back in.
        /// </summary>
        private string[] StoredNames()
        {
            Assert.True(_unitOfWork.BeginTransaction());
            string[] names = Entities.Read().Select(e => e.Name).OrderBy(n => n).ToArray();
            Assert.True(_unitOfWork.CommitTransaction());
            return names;
        }

        [Fact]
        public void OpeningCreatesTheTablesAndChecksThePath()
        {
            Assert.Empty(StoredNames());
            Save(new TestEntity { Name = "a" });
            // Opening a second unit of work on an existing file is expected to leave its rows in
            // place, so "a" is still read afterwards.
            new UnitOfWork<TestMap>(_dbFile).DisposeUnitOfWork();
            Assert.Equal(new[] { "a" }, StoredNames());
            // A path of only whitespace is expected to be refused with ArgumentNullException, and
            // a file without the .db extension with ArgumentException.
            Assert.Throws<ArgumentNullException>(() => new UnitOfWork<TestMap>(" "));
            Assert.Throws<ArgumentException>(() => new UnitOfWork<TestMap>(Path.Combine(_folder, "test.txt")));

            // A bare file name is expected to land under CommonApplicationData: in the agent db
            // subfolder when isUpgrade is false, and in the backup folder when it is true.
            foreach ((bool isUpgrade, string subfolder) in new[] { (false, @"Torritix\SupportAssist\Agent\db"), (true, "SupportAssistDbBackup") })
            {
                string name = $"{Guid.NewGuid()}.db";
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subfolder);
                bool existed = Directory.Exists(folder);
                new UnitOfWork<TestMap>(name, isUpgrade).DisposeUnitOfWork();
                Assert.True(File.Exists(Path.Combine(folder, name)));
                // Cleanup puts the machine back as it was: only the new file goes if the folder
                // already existed, otherwise the whole folder goes.
                if (existed)
                {
                    File.Delete(Path.Combine(folder, name));
                }
                else
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void CreatedEntitiesAreReadAndFilteredAfterCommit()
        {
            Assert.True(_unitOfWork.BeginTransaction());
            // Create returns the number of entities queued: 1 for a single entity, 2 for the
            // two-item array.
            Assert.Equal(1, Entities.Create(new TestEntity { Name = "a" }));
            Assert.Equal(2, Entities.Create(new[] { new TestEntity { Name = "b" }, new TestEntity { Name = "c" } }));
            Assert.True(_unitOfWork.CommitTransaction());

            Assert.Equal(new[] { "a", "b", "c" }, StoredNames());
            Assert.True(_unitOfWork.BeginTransaction());
            Assert.Equal("b", Assert.Single(Entities.Filter(e => e.Name == "b")).Name);
            Assert.True(_unitOfWork.CommitTransaction());
        }

        [Fact]
        public void UpdatesAreStoredAfterCommit()
        {
            // Updating these same objects after Save depends on them still carrying the
            // identifiers the database gave them.
            var (a, b, c) = (new TestEntity { Name = "a" }, new TestEntity { Name = "b" }, new TestEntity { Name = "c" });
            Save(a, b, c);
            (a.Name, b.Name, c.Name) = ("a2", "b2", "c2");

            Assert.True(_unitOfWork.BeginTransaction());
            Entities.Update(a);
            Entities.Update(new[] { b });
            Entities.CreateorUpdate(c);
            // An entity with no stored row goes through CreateorUpdate as an insert, which is why
            // "d" joins the three renamed rows.
            Entities.CreateorUpdate(new TestEntity { Name = "d" });
            Assert.True(_unitOfWork.CommitTransaction());

            Assert.Equal(new[] { "a2", "b2", "c2", "d" }, StoredNames());
        }

        [Fact]
        public void DeletesOneSeveralOrEveryRow()
        {
            var (a, b) = (new TestEntity { Name = "a" }, new TestEntity { Name = "b" });
            Save(a, b, new TestEntity { Name = "c" }, new TestEntity { Name = "d" });

            Assert.True(_unitOfWork.BeginTransaction());
            Entities.Delete(a);
            Entities.Delete(new[] { b });
            Assert.True(_unitOfWork.CommitTransaction());
            Assert.Equal(new[] { "c", "d" }, StoredNames());

            Assert.True(_unitOfWork.BeginTransaction());
            // Delete with no argument removes every row and returns the count, here the 2 rows
            // left, "c" and "d".
            Assert.Equal(2, Entities.Delete());
            Assert.True(_unitOfWork.CommitTransaction());
            Assert.Empty(StoredNames());
        }

        [Fact]
        public void RollbackDiscardsWhatWasQueued()
        {
            Assert.True(_unitOfWork.BeginTransaction());
            Entities.Create(new TestEntity { Name = "a" });
            Assert.True(_unitOfWork.RollbackTransaction());
            // Once the first rollback has ended the transaction, a second rollback has nothing
            // open and returns false.
            Assert.False(_unitOfWork.RollbackTransaction());

            Assert.Empty(StoredNames());
        }

        [Fact]
        public void TransactionLeftOpenPastItsTimeoutIsRolledBack()
        {
            Assert.True(_unitOfWork.BeginTransaction());
            Entities.Create(new TestEntity { Name = "a" });
            // Sleeps 2.5 seconds so the open transaction outlives the timeout this test relies on.
            // After that, raw SQL and commit both fail and nothing is stored, including the queued
            // "a".
            Thread.Sleep(2500);
            Assert.False(_unitOfWork.RunSqlQuery("insert into TestEntity (Name) values ('b')"));
            Assert.False(_unitOfWork.CommitTransaction());

            Assert.Empty(StoredNames());
        }

        [Fact]
        public void RawSqlRunsAndReadsOnlyInATransaction()
        {
            // Outside a transaction, RunSqlQuery returns false and ReadDbSilently returns (false,
            // null) instead of throwing.
            Assert.False(_unitOfWork.RunSqlQuery("insert into TestEntity (Name) values ('a')"));
            Assert.Equal((false, null), _unitOfWork.ReadDbSilently("select Name from TestEntity"));

            Assert.True(_unitOfWork.BeginTransaction());
            Assert.True(_unitOfWork.RunSqlQuery("insert into TestEntity (Name) values ('a')"));
            // A failing statement returns false but leaves the transaction usable: the commit
            // below still succeeds and keeps "a".
            Assert.False(_unitOfWork.RunSqlQuery("insert into Missing values (1)"));
            (bool isRead, List<object> rows) = _unitOfWork.ReadDbSilently("select Name as Alias from TestEntity");
            Assert.Equal((false, null), _unitOfWork.ReadDbSilently("select Name from Missing"));
            Assert.True(_unitOfWork.CommitTransaction());

            Assert.True(isRead);
            // Each row comes back as a Hashtable keyed by the column alias given in the select.
            Assert.Equal("a", ((Hashtable)Assert.Single(rows))["Alias"]);
            Assert.Equal(new[] { "a" }, StoredNames());
        }

        [Fact]
        public void CheckIfColumnExistsFindsOnlyMappedColumns()
        {
            Assert.True(_unitOfWork.CheckIfColumnExists("TestEntity", "Name"));
            Assert.False(_unitOfWork.CheckIfColumnExists("TestEntity", "Other"));
            // A quote in the column name gives false rather than an error.
            Assert.False(_unitOfWork.CheckIfColumnExists("TestEntity", "Na'me"));
        }

        [Fact]
        public void CreateDatabaseAnswersWhetherTheFileCanBeMade()
        {
            Assert.True(_unitOfWork.CreateDatabase());
            // Disposing the unit of work and then removing the file and its folder makes
            // CreateDatabase return false, since there is no folder to put the file in.
            _unitOfWork.DisposeUnitOfWork();
            File.Delete(_dbFile);
            Directory.Delete(_folder);
            Assert.False(_unitOfWork.CreateDatabase());

            Directory.CreateDirectory(_folder);
            // Once the folder is back, CreateDatabase succeeds, and a freshly opened unit of work
            // finds the mapped column in the new file.
            Assert.True(_unitOfWork.CreateDatabase());
            var reopened = new UnitOfWork<TestMap>(_dbFile);
            Assert.True(reopened.CheckIfColumnExists("TestEntity", "Name"));
            reopened.DisposeUnitOfWork();
        }

        [Fact]
        public void RepositoryIsKeptForItsType()
        {
            Assert.Same(Entities, Entities);
        }

        [Fact]
        public void RepositoryRejectsMissingOrEmptyArguments()
        {
            IRepository<TestEntity> repository = Entities;
            TestEntity none = null;
            IEnumerable<TestEntity> noList = null;
            TestEntity[] empty = Array.Empty<TestEntity>();
            // Each null argument, single or collection, is expected to throw ArgumentNullException
            // whose message starts with Strings.Error_ValueNull.
            foreach (Action call in new Action[] { () => repository.Create(none), () => repository.Create(noList), () => repository.Update(none), () => repository.Update(noList), () => repository.CreateorUpdate(none), () => repository.Delete(none) })
            {
                Assert.StartsWith(Strings.Error_ValueNull, Assert.Throws<ArgumentNullException>(call).Message);
            }

            Assert.StartsWith(Strings.Error_CollectionEmpty, Assert.Throws<ArgumentException>(() => repository.Create(empty)).Message);
            Assert.StartsWith(Strings.Error_CollectionEmpty, Assert.Throws<ArgumentException>(() => repository.Update(empty)).Message);
        }

        [Fact]
        public void FailedSqlIsLogged()
        {
            // The logger writes through Trace, so a listener on an in-memory writer captures what
            // the failing statement logs.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            Assert.True(_unitOfWork.BeginTransaction());
            _unitOfWork.RunSqlQuery("insert into Missing values (1)");
            // The rollback closes the transaction before the test ends, and the listener is
            // removed from the process-wide Trace.Listeners so later output doesn't reach it.
            _unitOfWork.RollbackTransaction();
            Trace.Listeners.Remove(listener);

            Assert.Contains(Strings.Exception_NhibernateError, log.ToString());
        }
    }
}
