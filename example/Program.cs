/*
 * Runs each kind of call once on a BasicDBClass<Book> bound to the Book table and prints each
 * result. It recreates the table with exec, then inserts three books, reading each new key back
 * through the ref ID. It then selects by example, updates, deletes and lists what is left. The
 * using block disposes the object once all calls are done. Print shows a DataTable as its row
 * count, then one line per row with the values joined by commas.
 */
using System;
using System.Data;
using CommonLib;

namespace Example
{
    /// <summary>
    /// A record of the Book table
    /// </summary>
    public class Book
    {
        [ColumnAttrib("ID")] public int? ID;
        [ColumnAttrib("Title")] public string Title;
        [ColumnAttrib("Pages")] public int? Pages;
    }

    /// <summary>
    /// Inserts, queries, updates and deletes books, and prints what each call returned
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            using (BasicDBClass<Book> Books = new BasicDBClass<Book>("Book"))
            {
                // SQLite DDL, as the stand-in hands SQL to SQLite
                Console.WriteLine("exec(create table): " + Books.exec("DROP TABLE IF EXISTS [Book]; "
                    + "CREATE TABLE [Book] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Title] NVARCHAR(50), [Pages] INT)"));
                int ID = 0;
                foreach (Book Record in new[] { new Book { Title = "Dune", Pages = 412 }, new Book { Title = "Emma", Pages = 474 }, new Book { Title = "Kim", Pages = 412 } })
                    Console.WriteLine("InsertRecord(" + Record.Title + "): " + Books.InsertRecord(Record, ref ID) + ", ID " + ID);
                // Only Pages is set, so the match rests on that field alone: Dune and Kim, both of
                // 412 pages.
                Print("SelectRecords(Pages = 412)", Books.SelectRecords(new Book { Pages = 412 }));
                Console.WriteLine("UpdateRecord(Pages = 500, ID 2): " + Books.UpdateRecord(new Book { Pages = 500 }, 2));
                Console.WriteLine("DeleteRecord(1): " + Books.DeleteRecord(1));
                Print("SelectAllRecords()", Books.SelectAllRecords());
            }
        }

        private static void Print(string Call, DataTable Table)
        {
            Console.WriteLine(Call + ": " + Table.Rows.Count + " rows");
            foreach (DataRow Row in Table.Rows)
                Console.WriteLine("  " + string.Join(", ", Row.ItemArray));
        }
    }
}
