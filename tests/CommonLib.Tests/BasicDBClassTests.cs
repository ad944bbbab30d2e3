/*
 * Exercises each public call of BasicDBClass, and the protected Base_UpdateRecord through the
 * BookDB subclass, with real SQL; IClassFixture has xUnit create one SqlServerStubFixture shared
 * by all tests of the class. Each test makes its own tables through NewBooks, seeded with Dune (ID
 * 1) and Emma (ID 2), so no two tests touch the same rows. The assertions show the rules: a null
 * field is left out of inserts, updates and selections, a set field is written or matched, and an
 * ID given on insert is not written.
 */
using System;
using System.Data;
using Xunit;

namespace CommonLib.Tests
{
    /// <summary>
    /// A record with a field of each type that BasicDBClass maps
    /// </summary>
    public class TypedRecord
    {
        [ColumnAttrib("ID")] public int? ID;
        [ColumnAttrib("Name")] public string Name;
        [ColumnAttrib("Amount")] public int? Amount;
        [ColumnAttrib("Active")] public bool? Active;
        [ColumnAttrib("Price")] public decimal? Price;
        [ColumnAttrib("Ratio")] public double Ratio;
        [ColumnAttrib("Created")] public DateTime Created;
    }

    /// <summary>
    /// A caller's record: nullable fields, so that a call may leave them out
    /// </summary>
    public class Book
    {
        [ColumnAttrib("ID")] public int? ID;
        [ColumnAttrib("Title")] public string Title;
        [ColumnAttrib("Pages")] public int? Pages;
        [ColumnAttrib("InPrint")] public bool? InPrint;
        [ColumnAttrib("Price")] public decimal? Price;
        [ColumnAttrib("AuthorID")] public int? AuthorID;
        /// <summary>
        /// Marked as a view column: SelectBook itself has no AuthorName, only SelectBookView does,
        /// and the SelectRecords test shows a value here does not narrow the match.
        /// </summary>
        [ColumnAttrib("AuthorName", IsViewColumn = true)] public string AuthorName;
    }

    /// <summary>
    /// A caller's subclass, for the protected Base_UpdateRecord
    /// </summary>
    public class BookDB : BasicDBClass<Book>
    {
        public BookDB(string TableName) : base(TableName)
        {
        }

        public bool UpdateByTitle(Book Record)
        {
            // The condition is SQL text whose @Title is filled from the record's Title; the test
            // shows Emma's row, found this way, getting Price 9.99.
            return Base_UpdateRecord(Record, "[Title]=@Title");
        }
    }

    /// <summary>
    /// Every public call of BasicDBClass, as a caller makes it, against SQL Server's stand-in
    /// </summary>
    public class BasicDBClassTests : IClassFixture<SqlServerStubFixture>
    {
        /// <summary>
        /// Creates the Book table under the given name, with two rows
        /// </summary>
        private static BookDB NewBooks(string TableName)
        {
            BookDB Books = new BookDB(TableName);
            // No DROP comes first, so the name must be new to the database; each test passes names
            // of its own. The seeded rows take IDs 1 and 2, and Price is left NULL in both.
            Books.exec(string.Format("CREATE TABLE [{0}] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Title] NVARCHAR(50), [Pages] INT, "
                + "[InPrint] BIT, [Price] DECIMAL(18,2), [AuthorID] INT); INSERT INTO [{0}] ([Title], [Pages], [InPrint], [AuthorID]) "
                + "VALUES ('Dune', 412, 1, 1), ('Emma', 474, 0, 2)", TableName));
            return Books;
        }

        private static string[] Titles(DataTable Table)
        {
            // Sorting by ID in Select fixes the order of the titles compared, whatever order the
            // rows came back in.
            return Array.ConvertAll(Table.Select("", "ID"), Row => (string)Row["Title"]);
        }

        [Fact]
        public void InsertedRecordReadsBackWithItsValuesAndTypes()
        {
            using (BasicDBClass<TypedRecord> Records = new BasicDBClass<TypedRecord>("TypedRecord"))
            {
                Records.exec("CREATE TABLE [TypedRecord] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] NVARCHAR(50), [Amount] INT, "
                    + "[Active] BIT, [Price] DECIMAL(18,2), [Ratio] FLOAT, [Created] DATETIME)");
                // Created has whole seconds, so it survives DATETIME's 1/300-second steps:
                // 07:08:09 is 25,689 s, or 7,706,700 steps, which converts back to 07:08:09
                // exactly. The non-ASCII Name checks that text round-trips as Unicode.
                TypedRecord Record = new TypedRecord { Name = "中文書名", Amount = 42, Active = true, Price = 12.34m, Ratio = 0.25, Created = new DateTime(2024, 5, 6, 7, 8, 9) };
                int ID = 0;

                Assert.True(Records.InsertRecord(Record, ref ID));
                DataTable Table = Records.SelectRecordByID(ID);

                // boxed values are equal only when the column types are the record's too
                Assert.Equal(new object[] { ID, "中文書名", 42, true, 12.34m, 0.25, Record.Created }, Assert.Single(Table.Select()).ItemArray);
            }
        }

        [Fact]
        public void InsertWritesTheRecordsNonNullFields()
        {
            using (BookDB Books = NewBooks("InsertBook"))
            using (BookDB Others = NewBooks("InsertOther"))
            {
                int ID = 0, OtherID = 0;

                // ID 99 is not written: the row gets the next key, 3, as the read of ID 3 below
                // finds Kim.
                Assert.True(Books.InsertRecord(new Book { ID = 99, Title = "Kim", Pages = 368 }));
                Assert.True(Books.InsertRecord(new Book { Title = "Ulysses" }, ref ID));

                // Dune is 1, Emma 2 and Kim 3, so Ulysses gets 4, handed back through the ref
                // parameter.
                Assert.Equal(4, ID);
                Assert.Equal(new[] { "Dune", "Emma", "Kim", "Ulysses" }, Titles(Books.SelectAllRecords()));
                DataRow Kim = Books.SelectRecordByID(3).Rows[0];
                Assert.Equal(368, Kim["Pages"]);
                // InPrint was null in the record, so the column was not written and stays NULL.
                Assert.Equal(DBNull.Value, Kim["InPrint"]);

                // the named table is for that call only
                Assert.True(Books.InsertRecord(new Book { Title = "Walden" }, "InsertOther", ref OtherID));
                Assert.Equal("Walden", Others.SelectRecordByID(OtherID).Rows[0]["Title"]);
                // InsertOther holds Dune 1 and Emma 2, so Walden is OtherID 3; row 3 of Books
                // still being Kim shows that Walden did not go into Books.
                Assert.Equal("Kim", Books.SelectRecordByID(OtherID).Rows[0]["Title"]);
            }
        }

        [Fact]
        public void SelectRecordsMatchesEveryNonNullField()
        {
            using (BookDB Books = NewBooks("SelectBook"))
            using (BasicDBClass<Book> View = new BasicDBClass<Book>("SelectBook", "SelectBookView"))
            {
                Books.exec("CREATE TABLE [Author] ([ID] INTEGER PRIMARY KEY, [Name] NVARCHAR(50)); INSERT INTO [Author] VALUES (1, 'Herbert'), (2, 'Austen'); "
                    + "CREATE VIEW [SelectBookView] AS SELECT b.*, a.[Name] AS [AuthorName] FROM [SelectBook] b JOIN [Author] a ON a.[ID] = b.[AuthorID]");

                // Both set fields must match: only Dune has 412 pages with InPrint 1. With InPrint
                // false, no row matches, and a record with no field set matches every row.
                Assert.Equal(new[] { "Dune" }, Titles(Books.SelectRecords(new Book { Pages = 412, InPrint = true })));
                Assert.Empty(Books.SelectRecords(new Book { Pages = 412, InPrint = false }).Rows);
                Assert.Equal(new[] { "Dune", "Emma" }, Titles(Books.SelectRecords(new Book())));

                // Title matches Emma, whose author is Austen; if AuthorName were also a condition
                // no row would come back, so the single row shows the view column is left out of
                // the match yet still read from the view.
                DataTable FromView = View.SelectRecords(new Book { Title = "Emma", AuthorName = "Herbert" });
                Assert.Equal("Austen", Assert.Single(FromView.Select())["AuthorName"]);
            }
        }

        [Fact]
        public void SelectAllAndByIDReadTheTableOrItsView()
        {
            using (BookDB Books = NewBooks("ReadBook"))
            using (BasicDBClass<Book> View = new BasicDBClass<Book>("ReadBook", "ReadBookView"))
            {
                // upper(Title) as AuthorName sets the view's rows apart from the table's: EMMA can
                // only come from the view, named second in the constructor.
                Books.exec("CREATE VIEW [ReadBookView] AS SELECT *, upper([Title]) AS [AuthorName] FROM [ReadBook]");

                Assert.Equal(new[] { "Dune", "Emma" }, Titles(Books.SelectAllRecords()));
                Assert.Equal("EMMA", View.SelectAllRecords().Select("ID = 2")[0]["AuthorName"]);
                Assert.Equal("Emma", Books.SelectRecordByID(2).Rows[0]["Title"]);
                // A missing ID gives an empty table, not null.
                Assert.Empty(Books.SelectRecordByID(42).Rows);
            }
        }

        [Fact]
        public void UpdateWritesOnlyNonNullFieldsOfTheChosenRows()
        {
            using (BookDB Books = NewBooks("UpdateBook"))
            using (BookDB Others = NewBooks("UpdateOther"))
            {
                Assert.True(Books.UpdateRecord(new Book { Pages = 500 }, 1));
                // No row has ID 42, so nothing changes and the call gives false.
                Assert.False(Books.UpdateRecord(new Book { Pages = 500 }, 42));
                Assert.True(Books.UpdateByTitle(new Book { Title = "Emma", Price = 9.99m }));

                DataTable Table = Books.SelectAllRecords();
                // Columns come in table order ID, Title, Pages, InPrint, Price, AuthorID: only
                // Pages changed, InPrint and AuthorID keep their seeded 1 (the BIT reading back as
                // true), and Price stays NULL since the record left it null.
                Assert.Equal(new object[] { 1, "Dune", 500, true, DBNull.Value, 1 }, Table.Select("ID = 1")[0].ItemArray);
                Assert.Equal(9.99m, Table.Select("ID = 2")[0]["Price"]);

                // the named table is for that call only
                Assert.True(Books.UpdateRecord(new Book { Title = "Persuasion" }, "UpdateOther", 2));
                Assert.Equal(new[] { "Dune", "Persuasion" }, Titles(Others.SelectAllRecords()));
                // Persuasion replaced Emma in row 2 of UpdateOther only; Books still has Emma.
                Assert.Equal(new[] { "Dune", "Emma" }, Titles(Books.SelectAllRecords()));
            }
        }

        [Fact]
        public void DeleteRemovesTheRowOnce()
        {
            using (BookDB Books = NewBooks("DeleteBook"))
            using (BookDB Others = NewBooks("DeleteOther"))
            {
                Assert.True(Books.DeleteRecord(1));
                // Row 1 is already gone, so the second delete finds nothing and gives false.
                Assert.False(Books.DeleteRecord(1));
                Assert.True(Books.DeleteRecord(2, "DeleteOther"));

                Assert.Equal(new[] { "Emma" }, Titles(Books.SelectAllRecords()));
                Assert.Equal(new[] { "Dune" }, Titles(Others.SelectAllRecords()));
            }
        }

        [Fact]
        public void RawSqlReportsChangesValuesTablesAndErrors()
        {
            using (BookDB Books = NewBooks("RawBook"))
            {
                // Both rows change, yet exec gives 1; with no row matched it gives 0, and -1 when
                // the statement fails on a missing table.
                Assert.Equal(1, Books.exec("UPDATE [RawBook] SET [Pages] = 1"));
                Assert.Equal(0, Books.exec("UPDATE [RawBook] SET [Pages] = 1 WHERE [ID] = 42"));
                Assert.Equal(-1, Books.exec("UPDATE [Missing] SET [Pages] = 1"));

                // exec_value gives the single value of the query, here the count 2, and -1 on
                // failure; execToTable below gives the rows, and null on failure.
                Assert.Equal(2, Books.exec_value("SELECT COUNT(*) FROM [RawBook]"));
                Assert.Equal(-1, Books.exec_value("SELECT COUNT(*) FROM [Missing]"));

                Assert.Equal(new[] { "Dune", "Emma" }, Titles(Books.execToTable("SELECT * FROM [RawBook]")));
                Assert.Null(Books.execToTable("SELECT * FROM [Missing]"));
            }
        }

        [Fact]
        public void TransactionCommitKeepsAndRollbackDropsTheInserts()
        {
            using (BookDB Books = NewBooks("TranBook"))
            using (BookDB Committed = new BookDB("TranBook"))
            using (BookDB RolledBack = new BookDB("TranBook"))
            {
                // No transaction has begun on Books, so commit and rollback both give false.
                Assert.False(Books.TransactionCommit());
                Assert.False(Books.TransactionRollback());

                // raw SQL runs inside the transaction too
                Committed.TransactionBegin();
                Committed.InsertRecord(new Book { Title = "Kim" });
                Assert.Equal(1, Committed.exec("INSERT INTO [TranBook] ([Title]) VALUES ('Ulysses')"));
                // The two seeded rows plus Kim and Ulysses make 4, read on the same object inside
                // the open transaction.
                Assert.Equal(4, Committed.exec_value("SELECT COUNT(*) FROM [TranBook]"));
                Assert.Equal(4, Committed.execToTable("SELECT * FROM [TranBook]").Rows.Count);
                Assert.True(Committed.TransactionCommit());

                RolledBack.TransactionBegin();
                Assert.Equal(1, RolledBack.exec("INSERT INTO [TranBook] ([Title]) VALUES ('Walden')"));
                RolledBack.InsertRecord(new Book { Title = "Beloved" });
                // Walden and Beloved, both written inside RolledBack's transaction, are dropped by
                // the rollback.
                Assert.True(RolledBack.TransactionRollback());

                // Books sees the committed Kim and Ulysses but neither of the rolled-back titles.
                Assert.Equal(new[] { "Dune", "Emma", "Kim", "Ulysses" }, Titles(Books.SelectAllRecords()));
            }
        }
    }
}
