using System;
using System.Linq;
using FluentNHibernate.Mapping;
using Torritix.SupportAssist.Client.DataStore;

namespace Example
{
    /// <summary>Row of the example table</summary>
    public class Note
    {
        /// <summary>
        /// Identifier given by the database
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Text of the note
        /// </summary>
        public virtual string Text { get; set; }
    }

    /// <summary>Mapping of <see cref="Note"/> handed to the unit of work</summary>
    public class NoteMap : ClassMap<Note>
    {
        /// <summary>
        /// Map the identifier and the text column
        /// </summary>
        public NoteMap()
        {
            Id(x => x.Id);
            Map(x => x.Text);
        }
    }

    /// <summary>Saves the texts given after the database file and reads them back</summary>
    public static class Program
    {
        /// <summary>
        /// Run the example
        /// </summary>
        /// <param name="args">Database file, then one or more texts</param>
        /// <returns>0 on success, 1 on a wrong call or a rejected file name</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <file.db> <text> [<text> ...]");
                return 1;
            }

            UnitOfWork<NoteMap> unitOfWork;
            try
            {
                unitOfWork = new UnitOfWork<NoteMap>(args[0]);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            unitOfWork.BeginTransaction();
            unitOfWork.Repository<Note>().Create(args.Skip(1).Select(text => new Note { Text = text }).ToList());
            Console.WriteLine($"committed: {unitOfWork.CommitTransaction()}");

            unitOfWork.BeginTransaction();
            IRepository<Note> notes = unitOfWork.Repository<Note>();
            foreach (Note note in notes.Read())
            {
                Console.WriteLine($"row {note.Id}: {note.Text}");
            }

            foreach (Note note in notes.Filter(n => n.Text == args[1]))
            {
                Console.WriteLine($"filtered {note.Id}: {note.Text}");
            }

            unitOfWork.CommitTransaction();
            Console.WriteLine($"column Text exists: {unitOfWork.CheckIfColumnExists(nameof(Note), nameof(Note.Text))}");
            unitOfWork.DisposeUnitOfWork();
            return 0;
        }
    }
}
