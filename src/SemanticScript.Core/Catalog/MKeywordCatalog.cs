/*
 * Provides a fixed, in-memory catalog of the reserved words, primitive type names and built-in
 * library functions of the query language that MKeywordCatalog covers, for other code to look up
 * by name. All data is set once, when the class is first touched, and nothing here changes it
 * afterwards. The function list is the single source. The name set and the name-to-entry
 * dictionary are both built from it, so editing that one list keeps all three views consistent.
 * Nothing here parses or evaluates code: it only says whether a word or function name is known
 * and, for a function, which signature text and one-line summary go with it.
 */
namespace SemanticScript.Core.Catalog;

/// <summary>
/// Static, so there are no instances and every member is a static readonly field. The field
/// initializers run top to bottom in declaration order the first time any member is touched. If any
/// of them throws, for example because the dictionary below meets a duplicate name, the whole class
/// fails to load. That first access then throws TypeInitializationException, and so does every
/// later access to any member, not just the faulty one. A bad edit to the function list therefore
/// breaks keyword and type lookups too.
/// </summary>
public static class MKeywordCatalog
{
    /// <summary>
    /// Holds 19 reserved words, with no entry appearing in TypeKeywords, so a word falls into at
    /// most one of the two lists. Three entries begin with '#', so any token compared against this
    /// list must keep its '#': "#shared" matches but "shared" alone is not present. "#sections" is
    /// listed before "#section". A first-match prefix scan over the text "#sections" therefore
    /// reaches the longer word first. Comparing whole tokens avoids relying on that order. With
    /// default string equality the match is case-sensitive, so "Let" is not found. This is a plain
    /// list with no set built for it, so membership checks walk the entries.
    /// </summary>
    public static readonly IReadOnlyList<string> Keywords = ["let", "in", "if", "then", "else", "try", "otherwise", "each", "error", "not", "and", "or", "true", "false", "null", "type", "#shared", "#sections", "#section"];
    /// <summary>
    /// Holds 15 primitive type names: the words that follow "as" or "as nullable" in the signature
    /// strings below. "optional" and "nullable" also appear in those signatures but are in neither
    /// list. "date" comes before "datetime" and "datetimezone", so a first-match prefix scan over
    /// "datetimezone" would stop at "date". Only whole-token comparison classifies it correctly.
    /// Several of these words begin dotted function names in a different case, such as "Text" in
    /// "Text.Length" or "List" in "List.Sum". With case-sensitive comparison "Text" does not match
    /// "text". The words "type" and "null" live only in Keywords.
    /// </summary>
    public static readonly IReadOnlyList<string> TypeKeywords = ["number", "text", "logical", "date", "datetime", "datetimezone", "duration", "time", "binary", "list", "record", "table", "function", "any", "none"];
    /// <summary>
    /// Each entry is created with three strings: the function name, its signature text and a
    /// one-line summary. The name is the key for both FunctionNameSet and ByName, so it must be
    /// unique across the whole list, not just within its comment group. A second "Table.Sort"
    /// entry, for example, makes ByName throw and stops the class loading. The signature repeats
    /// the name and ends with the return type after the last "as". Constant entries such as
    /// "Number.PI as number" have no parentheses, so code splitting on '(' must allow for that.
    /// Entries keep this declared order, and the list must stay above the two fields derived from
    /// it.
    /// </summary>
    public static readonly IReadOnlyList<MFunction> BuiltInFunctions =
    [
        // Table functions
        new("Table.FromRecords", "Table.FromRecords(records as list, optional columns as any, optional missingField as nullable number) as table", "Returns a table from a list of records."),
        new("Table.FromRows", "Table.FromRows(rows as list, optional columns as any) as table", "Returns a table from a list of row values."),
        new("Table.FromColumns", "Table.FromColumns(lists as list, optional columns as any) as table", "Returns a table from a list of columns."),
        new("Table.ToRows", "Table.ToRows(table as table) as list", "Returns a list of rows from a table."),
        new("Table.ToColumns", "Table.ToColumns(table as table) as list", "Returns a list of columns from a table."),
        new("Table.ToRecords", "Table.ToRecords(table as table) as list", "Returns a list of records from a table."),
        new("Table.AddColumn", "Table.AddColumn(table as table, newColumnName as text, columnGenerator as function, optional columnType as nullable type) as table", "Adds a column to a table."),
        new("Table.RemoveColumns", "Table.RemoveColumns(table as table, columns as any, optional missingField as nullable number) as table", "Removes the specified columns from a table."),
        new("Table.SelectColumns", "Table.SelectColumns(table as table, columns as any, optional missingField as nullable number) as table", "Returns a table with only the specified columns."),
        new("Table.RenameColumns", "Table.RenameColumns(table as table, renames as list, optional missingField as nullable number) as table", "Renames columns in a table."),
        new("Table.TransformColumns", "Table.TransformColumns(table as table, transformOperations as list, optional defaultTransformation as nullable function, optional missingField as nullable number) as table", "Transforms columns in a table."),
        new("Table.FilterRows", "Table.FilterRows(table as table, condition as function) as table", "Returns a filtered table."),
        new("Table.SelectRows", "Table.SelectRows(table as table, condition as function) as table", "Returns rows matching a condition."),
        new("Table.Sort", "Table.Sort(table as table, comparisonCriteria as any) as table", "Sorts a table."),
        new("Table.Group", "Table.Group(table as table, key as any, aggregatedColumns as list, optional groupKind as nullable number, optional comparer as nullable function) as table", "Groups rows in a table."),
        new("Table.Join", "Table.Join(table1 as table, key1 as any, table2 as table, key2 as any, optional joinKind as nullable number, optional keyEqualityComparers as nullable list) as table", "Joins two tables."),
        new("Table.NestedJoin", "Table.NestedJoin(table1 as table, key1 as any, table2 as table, key2 as any, newColumnName as text, optional joinKind as nullable number, optional keyEqualityComparers as nullable list) as table", "Performs a nested join on two tables."),
        new("Table.ExpandRecordColumn", "Table.ExpandRecordColumn(table as table, column as text, fieldNames as list, optional newColumnNames as nullable list) as table", "Expands a record column into multiple columns."),
        new("Table.ExpandListColumn", "Table.ExpandListColumn(table as table, column as text) as table", "Expands a list column into rows."),
        new("Table.ExpandTableColumn", "Table.ExpandTableColumn(table as table, column as text, columnNames as list, optional newColumnNames as nullable list) as table", "Expands a table column into multiple columns."),
        new("Table.CombineColumns", "Table.CombineColumns(table as table, sourceColumns as list, combiner as function, column as text) as table", "Combines columns using a combiner function."),
        new("Table.SplitColumn", "Table.SplitColumn(table as table, sourceColumn as text, splitter as function, optional columnNamesOrNumber as any, optional default as any, optional extraColumns as any) as table", "Splits a column using a splitter function."),
        new("Table.Pivot", "Table.Pivot(table as table, pivotValues as list, attributeColumn as text, valueColumn as text, optional aggregationFunction as nullable function) as table", "Pivots a table."),
        new("Table.Unpivot", "Table.Unpivot(table as table, pivotColumns as list, attributeColumn as text, valueColumn as text) as table", "Unpivots specified columns."),
        new("Table.UnpivotOtherColumns", "Table.UnpivotOtherColumns(table as table, pivotColumns as list, attributeColumn as text, valueColumn as text) as table", "Unpivots all columns except specified ones."),
        new("Table.FillDown", "Table.FillDown(table as table, columns as list) as table", "Propagates values down in specified columns."),
        new("Table.FillUp", "Table.FillUp(table as table, columns as list) as table", "Propagates values up in specified columns."),
        new("Table.DuplicateColumn", "Table.DuplicateColumn(table as table, columnName as text, newColumnName as text, optional columnType as nullable type) as table", "Duplicates a column."),
        new("Table.MoveColumns", "Table.MoveColumns(table as table, columns as list, insertLocation as number) as table", "Moves columns to a specified position."),
        new("Table.ReorderColumns", "Table.ReorderColumns(table as table, columnOrder as list, optional missingField as nullable number) as table", "Reorders columns."),
        new("Table.TransformColumnTypes", "Table.TransformColumnTypes(table as table, typeTransformations as list, optional culture as nullable text) as table", "Transforms column types."),
        new("Table.TransformColumnNames", "Table.TransformColumnNames(table as table, nameGenerator as function, optional options as nullable record) as table", "Transforms column names using a function."),
        new("Table.RemoveRows", "Table.RemoveRows(table as table, offset as number, optional count as nullable number) as table", "Removes rows from a table."),
        new("Table.RemoveFirstN", "Table.RemoveFirstN(table as table, optional countOrCondition as any) as table", "Removes the first N rows."),
        new("Table.RemoveLastN", "Table.RemoveLastN(table as table, optional countOrCondition as any) as table", "Removes the last N rows."),
        new("Table.KeepRows", "Table.KeepRows(table as table, condition as function) as table", "Keeps rows matching a condition."),
        new("Table.FirstN", "Table.FirstN(table as table, countOrCondition as any) as table", "Returns the first N rows."),
        new("Table.LastN", "Table.LastN(table as table, countOrCondition as any) as any", "Returns the last N rows."),
        new("Table.First", "Table.First(table as table, optional default as any) as any", "Returns the first row of a table."),
        new("Table.Last", "Table.Last(table as table, optional default as any) as any", "Returns the last row of a table."),
        new("Table.Skip", "Table.Skip(table as table, optional countOrCondition as any) as table", "Skips the first N rows."),
        new("Table.Distinct", "Table.Distinct(table as table, optional equationCriteria as any) as table", "Removes duplicate rows."),
        new("Table.RemoveDuplicates", "Table.RemoveDuplicates(table as table, optional equationCriteria as any) as table", "Removes duplicate rows."),
        new("Table.PromoteHeaders", "Table.PromoteHeaders(table as table, optional options as nullable record) as table", "Promotes the first row to column headers."),
        new("Table.DemoteHeaders", "Table.DemoteHeaders(table as table) as table", "Demotes column headers to first row."),
        new("Table.AddIndexColumn", "Table.AddIndexColumn(table as table, newColumnName as text, optional initialValue as nullable number, optional increment as nullable number, optional columnType as nullable type) as table", "Adds an index column."),
        new("Table.AddKey", "Table.AddKey(table as table, columns as list, isPrimary as logical) as table", "Adds a key to a table."),
        new("Table.Keys", "Table.Keys(table as table) as list", "Returns the keys of a table."),
        new("Table.RowCount", "Table.RowCount(table as table) as number", "Returns the number of rows in a table."),
        new("Table.ColumnCount", "Table.ColumnCount(table as table) as number", "Returns the number of columns in a table."),
        new("Table.ColumnNames", "Table.ColumnNames(table as table) as list", "Returns the column names of a table."),
        new("Table.Schema", "Table.Schema(table as table) as table", "Returns the schema of a table."),
        new("Table.HasColumns", "Table.HasColumns(table as table, columns as any) as logical", "Returns whether a table has specified columns."),
        new("Table.Column", "Table.Column(table as table, column as text) as list", "Returns values from a column as a list."),
        new("Table.Range", "Table.Range(table as table, offset as number, optional count as nullable number) as table", "Returns a subset of rows from a table."),
        new("Table.Combine", "Table.Combine(tables as list, optional columns as any) as table", "Combines a list of tables."),
        new("Table.Partition", "Table.Partition(table as table, column as text, groups as number, hash as function) as list", "Partitions a table into groups."),
        new("Table.IsEmpty", "Table.IsEmpty(table as table) as logical", "Returns whether a table has no rows."),
        new("Table.Contains", "Table.Contains(table as table, row as record, optional equationCriteria as any) as logical", "Returns whether a table contains a row."),
        new("Table.ContainsAll", "Table.ContainsAll(table as table, rows as list, optional equationCriteria as any) as logical", "Returns whether a table contains all specified rows."),
        new("Table.ContainsAny", "Table.ContainsAny(table as table, rows as list, optional equationCriteria as any) as logical", "Returns whether a table contains any specified row."),
        new("Table.PositionOf", "Table.PositionOf(table as table, row as record, optional occurrence as any, optional equationCriteria as any) as any", "Returns the position of a row."),
        new("Table.MatchesAllRows", "Table.MatchesAllRows(table as table, condition as function) as logical", "Returns whether all rows match a condition."),
        new("Table.MatchesAnyRows", "Table.MatchesAnyRows(table as table, condition as function) as logical", "Returns whether any row matches a condition."),
        new("Table.ReplaceValue", "Table.ReplaceValue(table as table, oldValue as any, newValue as any, replacer as function, columnsToSearch as list) as table", "Replaces values in a table."),
        new("Table.ReplaceMatchingRows", "Table.ReplaceMatchingRows(table as table, replacements as list, optional equationCriteria as any) as table", "Replaces rows matching criteria."),
        new("Table.InsertRows", "Table.InsertRows(table as table, offset as number, rows as list) as table", "Inserts rows at a position."),
        new("Table.ReverseRows", "Table.ReverseRows(table as table) as table", "Reverses the rows of a table."),
        new("Table.MaxN", "Table.MaxN(table as table, comparisonCriteria as any, countOrCondition as any) as table", "Returns the N rows with the maximum values."),
        new("Table.MinN", "Table.MinN(table as table, comparisonCriteria as any, countOrCondition as any) as table", "Returns the N rows with the minimum values."),

        // List functions
        new("List.Sum", "List.Sum(list as list, optional precision as nullable number) as any", "Returns the sum of a list."),
        new("List.Average", "List.Average(list as list, optional precision as nullable number) as any", "Returns the average of a list."),
        new("List.Min", "List.Min(list as list, optional default as any) as any", "Returns the minimum value in a list."),
        new("List.Max", "List.Max(list as list, optional default as any) as any", "Returns the maximum value in a list."),
        new("List.Count", "List.Count(list as list) as number", "Returns the number of items in a list."),
        new("List.Distinct", "List.Distinct(list as list, optional equationCriteria as any) as list", "Returns a list with duplicates removed."),
        new("List.Sort", "List.Sort(list as list, optional comparisonCriteria as any) as list", "Sorts a list."),
        new("List.Reverse", "List.Reverse(list as list) as list", "Reverses a list."),
        new("List.Select", "List.Select(list as list, selection as function) as list", "Returns items matching a condition."),
        new("List.Transform", "List.Transform(list as list, transform as function) as list", "Transforms each item in a list."),
        new("List.Accumulate", "List.Accumulate(list as list, seed as any, accumulator as function) as any", "Accumulates a value over a list."),
        new("List.Combine", "List.Combine(lists as list) as list", "Combines a list of lists."),
        new("List.Union", "List.Union(lists as list, optional equationCriteria as any) as list", "Returns the union of lists."),
        new("List.Intersect", "List.Intersect(lists as list, optional equationCriteria as any) as list", "Returns the intersection of lists."),
        new("List.Difference", "List.Difference(list1 as list, list2 as list, optional equationCriteria as any) as list", "Returns items in list1 not in list2."),
        new("List.Contains", "List.Contains(list as list, value as any, optional equationCriteria as any) as logical", "Returns whether a list contains a value."),
        new("List.ContainsAll", "List.ContainsAll(list as list, values as list, optional equationCriteria as any) as logical", "Returns whether a list contains all specified values."),
        new("List.ContainsAny", "List.ContainsAny(list as list, values as list, optional equationCriteria as any) as logical", "Returns whether a list contains any specified value."),
        new("List.First", "List.First(list as list, optional defaultValue as any) as any", "Returns the first item of a list."),
        new("List.Last", "List.Last(list as list, optional defaultValue as any) as any", "Returns the last item of a list."),
        new("List.FirstN", "List.FirstN(list as list, countOrCondition as any) as list", "Returns the first N items of a list."),
        new("List.LastN", "List.LastN(list as list, optional countOrCondition as any) as list", "Returns the last N items of a list."),
        new("List.Skip", "List.Skip(list as list, optional countOrCondition as any) as list", "Skips the first N items."),
        new("List.Range", "List.Range(list as list, offset as number, optional count as nullable number) as list", "Returns a subset of a list."),
        new("List.Single", "List.Single(list as list) as any", "Returns the single item in a list."),
        new("List.SingleOrDefault", "List.SingleOrDefault(list as list, optional default as any) as any", "Returns the single item or a default."),
        new("List.RemoveItems", "List.RemoveItems(list as list, items as list) as list", "Removes items from a list."),
        new("List.RemoveFirstN", "List.RemoveFirstN(list as list, optional countOrCondition as any) as list", "Removes the first N items."),
        new("List.RemoveLastN", "List.RemoveLastN(list as list, optional countOrCondition as any) as list", "Removes the last N items."),
        new("List.RemoveMatchingItems", "List.RemoveMatchingItems(list1 as list, list2 as list, optional equationCriteria as any) as list", "Removes matching items from a list."),
        new("List.RemoveNulls", "List.RemoveNulls(list as list) as list", "Removes null values from a list."),
        new("List.RemoveDuplicates", "List.RemoveDuplicates(list as list, optional equationCriteria as any) as list", "Removes duplicate values from a list."),
        new("List.ReplaceValue", "List.ReplaceValue(list as list, oldValue as any, newValue as any, replacer as function) as list", "Replaces values in a list."),
        new("List.ReplaceMatchingItems", "List.ReplaceMatchingItems(list as list, replacements as list, optional equationCriteria as any) as list", "Replaces matching items in a list."),
        new("List.InsertRange", "List.InsertRange(list as list, index as number, values as list) as list", "Inserts values at a position."),
        new("List.Generate", "List.Generate(initial as function, condition as function, next as function, optional selector as nullable function) as list", "Generates a list based on conditions."),
        new("List.Numbers", "List.Numbers(start as number, count as number, optional increment as nullable number) as list", "Returns a list of numbers."),
        new("List.Dates", "List.Dates(start as date, count as number, step as duration) as list", "Returns a list of dates."),
        new("List.DateTimes", "List.DateTimes(start as datetime, count as number, step as duration) as list", "Returns a list of datetime values."),
        new("List.DateTimeZones", "List.DateTimeZones(start as datetimezone, count as number, step as duration) as list", "Returns a list of datetimezone values."),
        new("List.Durations", "List.Durations(start as duration, count as number, step as duration) as list", "Returns a list of durations."),
        new("List.Times", "List.Times(start as time, count as number, step as duration) as list", "Returns a list of times."),
        new("List.IsEmpty", "List.IsEmpty(list as list) as logical", "Returns whether a list is empty."),
        new("List.MatchesAll", "List.MatchesAll(list as list, condition as function) as logical", "Returns whether all items match a condition."),
        new("List.MatchesAny", "List.MatchesAny(list as list, condition as function) as logical", "Returns whether any item matches a condition."),
        new("List.PositionOf", "List.PositionOf(list as list, value as any, optional occurrence as any, optional equationCriteria as any) as any", "Returns the position of a value in a list."),
        new("List.PositionOfAny", "List.PositionOfAny(list as list, values as list, optional occurrence as any, optional equationCriteria as any) as any", "Returns the position of any matching value."),
        new("List.Zip", "List.Zip(lists as list) as list", "Combines multiple lists into a list of lists."),
        new("List.Product", "List.Product(numberList as list, optional precision as nullable number) as number", "Returns the product of numbers in a list."),
        new("List.Median", "List.Median(list as list, optional comparisonCriteria as any) as any", "Returns the median value."),
        new("List.Mode", "List.Mode(list as list, optional equationCriteria as any) as any", "Returns the most frequently occurring value."),
        new("List.Modes", "List.Modes(list as list, optional equationCriteria as any) as list", "Returns all most frequently occurring values."),
        new("List.StandardDeviation", "List.StandardDeviation(numberList as list) as number", "Returns the standard deviation."),
        new("List.Covariance", "List.Covariance(numberList1 as list, numberList2 as list) as number", "Returns the covariance."),
        new("List.Correlation", "List.Correlation(numberList1 as list, numberList2 as list) as number", "Returns the correlation coefficient."),
        new("List.AllTrue", "List.AllTrue(list as list) as logical", "Returns whether all values are true."),
        new("List.AnyTrue", "List.AnyTrue(list as list) as logical", "Returns whether any value is true."),
        new("List.Buffer", "List.Buffer(list as list) as list", "Returns a buffered version of a list."),

        // Record functions
        new("Record.Field", "Record.Field(record as record, field as text) as any", "Returns the value of a field in a record."),
        new("Record.FieldNames", "Record.FieldNames(record as record) as list", "Returns the field names of a record."),
        new("Record.FieldValues", "Record.FieldValues(record as record) as list", "Returns the field values of a record."),
        new("Record.FieldCount", "Record.FieldCount(record as record) as number", "Returns the number of fields in a record."),
        new("Record.HasFields", "Record.HasFields(record as record, fields as any) as logical", "Returns whether a record has specified fields."),
        new("Record.AddField", "Record.AddField(record as record, fieldName as text, value as any, optional delayed as nullable logical) as record", "Adds a field to a record."),
        new("Record.RemoveFields", "Record.RemoveFields(record as record, fields as any) as record", "Removes fields from a record."),
        new("Record.SelectFields", "Record.SelectFields(record as record, fields as any, optional missingField as nullable number) as record", "Returns a record with only specified fields."),
        new("Record.ReorderFields", "Record.ReorderFields(record as record, fieldOrder as list, optional missingField as nullable number) as record", "Reorders fields in a record."),
        new("Record.RenameFields", "Record.RenameFields(record as record, renames as list, optional missingField as nullable number) as record", "Renames fields in a record."),
        new("Record.TransformFields", "Record.TransformFields(record as record, transformOperations as list, optional missingField as nullable number) as record", "Transforms fields in a record."),
        new("Record.Combine", "Record.Combine(records as list) as record", "Combines a list of records."),
        new("Record.ToTable", "Record.ToTable(record as record) as table", "Converts a record to a table."),
        new("Record.FromTable", "Record.FromTable(table as table) as record", "Converts a table to a record."),
        new("Record.ToList", "Record.ToList(record as record) as list", "Converts a record to a list."),
        new("Record.FromList", "Record.FromList(list as list, fields as any) as record", "Creates a record from a list."),

        // Text functions
        new("Text.Length", "Text.Length(text as nullable text) as number", "Returns the number of characters in text."),
        new("Text.Start", "Text.Start(text as nullable text, count as number) as nullable text", "Returns the first N characters."),
        new("Text.End", "Text.End(text as nullable text, count as number) as nullable text", "Returns the last N characters."),
        new("Text.Middle", "Text.Middle(text as nullable text, start as number, optional count as nullable number) as nullable text", "Returns characters from a position."),
        new("Text.Range", "Text.Range(text as text, offset as number, optional count as nullable number) as text", "Returns a substring."),
        new("Text.Insert", "Text.Insert(text as nullable text, offset as number, newText as text) as text", "Inserts text at a position."),
        new("Text.Remove", "Text.Remove(text as nullable text, removeChars as any) as text", "Removes specified characters."),
        new("Text.Select", "Text.Select(text as nullable text, selectChars as any) as text", "Keeps only specified characters."),
        new("Text.Split", "Text.Split(text as text, separator as text) as list", "Splits text into a list."),
        new("Text.SplitAny", "Text.SplitAny(text as text, separators as text) as list", "Splits text by any separator character."),
        new("Text.Combine", "Text.Combine(texts as list, optional separator as nullable text) as text", "Combines a list of text values."),
        new("Text.Contains", "Text.Contains(text as nullable text, substring as text, optional comparer as nullable function) as logical", "Returns whether text contains a substring."),
        new("Text.StartsWith", "Text.StartsWith(text as nullable text, substring as text, optional comparer as nullable function) as logical", "Returns whether text starts with a substring."),
        new("Text.EndsWith", "Text.EndsWith(text as nullable text, substring as text, optional comparer as nullable function) as logical", "Returns whether text ends with a substring."),
        new("Text.PositionOf", "Text.PositionOf(text as text, substring as text, optional occurrence as any, optional comparer as nullable function) as any", "Returns the position of a substring."),
        new("Text.PositionOfAny", "Text.PositionOfAny(text as text, characters as list, optional occurrence as any) as any", "Returns the position of any matching character."),
        new("Text.Replace", "Text.Replace(text as nullable text, old as text, new as text) as nullable text", "Replaces a substring with another."),
        new("Text.ReplaceRange", "Text.ReplaceRange(text as nullable text, offset as number, count as number, newText as text) as text", "Replaces a range of characters."),
        new("Text.Upper", "Text.Upper(text as nullable text, optional culture as nullable text) as nullable text", "Converts text to uppercase."),
        new("Text.Lower", "Text.Lower(text as nullable text, optional culture as nullable text) as nullable text", "Converts text to lowercase."),
        new("Text.Proper", "Text.Proper(text as nullable text, optional culture as nullable text) as nullable text", "Capitalizes the first letter of each word."),
        new("Text.Trim", "Text.Trim(text as nullable text, optional trim as any) as nullable text", "Removes whitespace or specified characters."),
        new("Text.TrimStart", "Text.TrimStart(text as nullable text, optional trim as any) as nullable text", "Removes leading whitespace."),
        new("Text.TrimEnd", "Text.TrimEnd(text as nullable text, optional trim as any) as nullable text", "Removes trailing whitespace."),
        new("Text.PadStart", "Text.PadStart(text as nullable text, count as number, optional character as nullable text) as nullable text", "Pads text at the start."),
        new("Text.PadEnd", "Text.PadEnd(text as nullable text, count as number, optional character as nullable text) as nullable text", "Pads text at the end."),
        new("Text.Repeat", "Text.Repeat(text as nullable text, count as number) as text", "Repeats text a number of times."),
        new("Text.Reverse", "Text.Reverse(text as nullable text) as nullable text", "Reverses text."),
        new("Text.Format", "Text.Format(formatString as text, arguments as any, optional culture as nullable text) as text", "Formats text using a format string."),
        new("Text.From", "Text.From(value as any, optional culture as nullable text) as nullable text", "Converts a value to text."),
        new("Text.FromBinary", "Text.FromBinary(binary as nullable binary, optional encoding as nullable number) as nullable text", "Converts binary to text."),
        new("Text.ToBinary", "Text.ToBinary(text as nullable text, optional encoding as nullable number) as nullable binary", "Converts text to binary."),
        new("Text.NewGuid", "Text.NewGuid() as text", "Returns a new GUID as text."),
        new("Text.At", "Text.At(text as text, index as number) as text", "Returns the character at an index."),
        new("Text.BeforeDelimiter", "Text.BeforeDelimiter(text as nullable text, delimiter as text, optional index as any) as any", "Returns text before a delimiter."),
        new("Text.AfterDelimiter", "Text.AfterDelimiter(text as nullable text, delimiter as text, optional index as any) as any", "Returns text after a delimiter."),
        new("Text.BetweenDelimiters", "Text.BetweenDelimiters(text as nullable text, startDelimiter as text, endDelimiter as text, optional startIndex as any, optional endIndex as any) as any", "Returns text between two delimiters."),

        // Number functions
        new("Number.Abs", "Number.Abs(number as nullable number) as nullable number", "Returns the absolute value."),
        new("Number.Sign", "Number.Sign(number as nullable number) as nullable number", "Returns -1, 0, or 1."),
        new("Number.IsNaN", "Number.IsNaN(number as number) as logical", "Returns whether the value is NaN."),
        new("Number.IsInfinity", "Number.IsInfinity(number as number) as logical", "Returns whether the value is infinity."),
        new("Number.IsOdd", "Number.IsOdd(number as number) as logical", "Returns whether the number is odd."),
        new("Number.IsEven", "Number.IsEven(number as number) as logical", "Returns whether the number is even."),
        new("Number.Round", "Number.Round(number as nullable number, optional digits as nullable number, optional roundingMode as nullable number) as nullable number", "Rounds a number."),
        new("Number.RoundDown", "Number.RoundDown(number as nullable number, optional digits as nullable number) as nullable number", "Rounds down."),
        new("Number.RoundUp", "Number.RoundUp(number as nullable number, optional digits as nullable number) as nullable number", "Rounds up."),
        new("Number.RoundTowardZero", "Number.RoundTowardZero(number as nullable number, optional digits as nullable number) as nullable number", "Rounds toward zero."),
        new("Number.RoundAwayFromZero", "Number.RoundAwayFromZero(number as nullable number, optional digits as nullable number) as nullable number", "Rounds away from zero."),
        new("Number.IntegerDivide", "Number.IntegerDivide(number1 as nullable number, number2 as nullable number, optional precision as nullable number) as nullable number", "Returns integer division."),
        new("Number.Mod", "Number.Mod(number as nullable number, divisor as nullable number, optional precision as nullable number) as nullable number", "Returns the modulo."),
        new("Number.Power", "Number.Power(number as nullable number, power as nullable number) as nullable number", "Raises to a power."),
        new("Number.Sqrt", "Number.Sqrt(number as nullable number) as nullable number", "Returns the square root."),
        new("Number.Log", "Number.Log(number as nullable number, optional base as nullable number) as nullable number", "Returns the logarithm."),
        new("Number.Log2", "Number.Log2(number as nullable number) as nullable number", "Returns the base-2 logarithm."),
        new("Number.Log10", "Number.Log10(number as nullable number) as nullable number", "Returns the base-10 logarithm."),
        new("Number.Exp", "Number.Exp(number as nullable number) as nullable number", "Returns e to the power."),
        new("Number.Sin", "Number.Sin(number as nullable number) as nullable number", "Returns the sine."),
        new("Number.Cos", "Number.Cos(number as nullable number) as nullable number", "Returns the cosine."),
        new("Number.Tan", "Number.Tan(number as nullable number) as nullable number", "Returns the tangent."),
        new("Number.Asin", "Number.Asin(number as nullable number) as nullable number", "Returns the arcsine."),
        new("Number.Acos", "Number.Acos(number as nullable number) as nullable number", "Returns the arccosine."),
        new("Number.Atan", "Number.Atan(number as nullable number) as nullable number", "Returns the arctangent."),
        new("Number.Atan2", "Number.Atan2(y as nullable number, x as nullable number) as nullable number", "Returns the angle from x-axis."),
        new("Number.From", "Number.From(value as any, optional culture as nullable text) as nullable number", "Converts a value to a number."),
        new("Number.ToText", "Number.ToText(number as nullable number, optional format as nullable text, optional culture as nullable text) as nullable text", "Converts a number to text."),
        new("Number.Random", "Number.Random() as number", "Returns a random number between 0 and 1."),
        new("Number.RandomBetween", "Number.RandomBetween(bottom as number, top as number) as number", "Returns a random number between two values."),
        new("Number.Factorial", "Number.Factorial(number as number) as number", "Returns the factorial."),
        new("Number.Combinations", "Number.Combinations(setSize as number, combinationSize as number) as number", "Returns the number of combinations."),
        new("Number.Permutations", "Number.Permutations(setSize as number, permutationSize as number) as number", "Returns the number of permutations."),
        new("Number.NaN", "Number.NaN as number", "Returns NaN."),
        new("Number.PositiveInfinity", "Number.PositiveInfinity as number", "Returns positive infinity."),
        new("Number.NegativeInfinity", "Number.NegativeInfinity as number", "Returns negative infinity."),
        new("Number.PI", "Number.PI as number", "Returns Pi."),
        new("Number.E", "Number.E as number", "Returns Euler's number."),
        new("Number.Epsilon", "Number.Epsilon as number", "Returns the smallest double."),
        new("Number.MaxValue", "Number.MaxValue as number", "Returns the maximum double value."),
        new("Number.MinValue", "Number.MinValue as number", "Returns the minimum double value."),

        // Date functions
        new("Date.From", "Date.From(value as any, optional culture as nullable text) as nullable date", "Converts a value to a date."),
        new("Date.Year", "Date.Year(dateTime as nullable any) as nullable number", "Returns the year of a date."),
        new("Date.Month", "Date.Month(dateTime as nullable any) as nullable number", "Returns the month of a date."),
        new("Date.Day", "Date.Day(dateTime as nullable any) as nullable number", "Returns the day of a date."),
        new("Date.IsLeapYear", "Date.IsLeapYear(dateTime as nullable any) as nullable logical", "Returns whether the year is a leap year."),
        new("Date.DaysInMonth", "Date.DaysInMonth(dateTime as nullable any) as nullable number", "Returns the number of days in a month."),
        new("Date.ToRecord", "Date.ToRecord(date as date) as record", "Returns a record with Year, Month, Day."),
        new("Date.FromText", "Date.FromText(text as nullable text, optional options as any) as nullable date", "Converts text to a date."),
        new("Date.ToText", "Date.ToText(date as nullable date, optional options as any) as nullable text", "Converts a date to text."),
        new("Date.AddDays", "Date.AddDays(dateTime as nullable any, numberOfDays as number) as nullable any", "Adds days to a date."),
        new("Date.AddMonths", "Date.AddMonths(dateTime as nullable any, numberOfMonths as number) as nullable any", "Adds months to a date."),
        new("Date.AddQuarters", "Date.AddQuarters(dateTime as nullable any, numberOfQuarters as number) as nullable any", "Adds quarters to a date."),
        new("Date.AddYears", "Date.AddYears(dateTime as nullable any, numberOfYears as number) as nullable any", "Adds years to a date."),
        new("Date.AddWeeks", "Date.AddWeeks(dateTime as nullable any, numberOfWeeks as number) as nullable any", "Adds weeks to a date."),
        new("Date.StartOfDay", "Date.StartOfDay(dateTime as nullable any) as nullable any", "Returns the start of the day."),
        new("Date.EndOfDay", "Date.EndOfDay(dateTime as nullable any) as nullable any", "Returns the end of the day."),
        new("Date.StartOfWeek", "Date.StartOfWeek(dateTime as nullable any, optional firstDayOfWeek as nullable number) as nullable any", "Returns the start of the week."),
        new("Date.EndOfWeek", "Date.EndOfWeek(dateTime as nullable any, optional firstDayOfWeek as nullable number) as nullable any", "Returns the end of the week."),
        new("Date.StartOfMonth", "Date.StartOfMonth(dateTime as nullable any) as nullable any", "Returns the start of the month."),
        new("Date.EndOfMonth", "Date.EndOfMonth(dateTime as nullable any) as nullable any", "Returns the end of the month."),
        new("Date.StartOfQuarter", "Date.StartOfQuarter(dateTime as nullable any) as nullable any", "Returns the start of the quarter."),
        new("Date.EndOfQuarter", "Date.EndOfQuarter(dateTime as nullable any) as nullable any", "Returns the end of the quarter."),
        new("Date.StartOfYear", "Date.StartOfYear(dateTime as nullable any) as nullable any", "Returns the start of the year."),
        new("Date.EndOfYear", "Date.EndOfYear(dateTime as nullable any) as nullable any", "Returns the end of the year."),
        new("Date.WeekOfYear", "Date.WeekOfYear(dateTime as nullable any, optional firstDayOfWeek as nullable number) as nullable number", "Returns the week of the year."),
        new("Date.WeekOfMonth", "Date.WeekOfMonth(dateTime as nullable any, optional firstDayOfWeek as nullable number) as nullable number", "Returns the week of the month."),
        new("Date.DayOfWeek", "Date.DayOfWeek(dateTime as nullable any, optional firstDayOfWeek as nullable number) as nullable number", "Returns the day of the week."),
        new("Date.DayOfYear", "Date.DayOfYear(dateTime as nullable any) as nullable number", "Returns the day of the year."),
        new("Date.QuarterOfYear", "Date.QuarterOfYear(dateTime as nullable any) as nullable number", "Returns the quarter of the year."),

        // DateTime functions
        new("DateTime.From", "DateTime.From(value as any, optional culture as nullable text) as nullable datetime", "Converts a value to datetime."),
        new("DateTime.FromText", "DateTime.FromText(text as nullable text, optional options as any) as nullable datetime", "Converts text to datetime."),
        new("DateTime.ToText", "DateTime.ToText(dateTime as nullable datetime, optional options as any) as nullable text", "Converts datetime to text."),
        new("DateTime.ToRecord", "DateTime.ToRecord(dateTime as datetime) as record", "Returns a record from datetime."),
        new("DateTime.LocalNow", "DateTime.LocalNow() as datetime", "Returns the current local datetime."),
        new("DateTime.FixedLocalNow", "DateTime.FixedLocalNow() as datetime", "Returns a fixed current datetime."),
        new("DateTime.IsInCurrentHour", "DateTime.IsInCurrentHour(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current hour."),
        new("DateTime.IsInCurrentMinute", "DateTime.IsInCurrentMinute(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current minute."),
        new("DateTime.IsInCurrentSecond", "DateTime.IsInCurrentSecond(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current second."),
        new("DateTime.IsInCurrentDay", "DateTime.IsInCurrentDay(dateTime as nullable any) as nullable logical", "Returns whether datetime is today."),
        new("DateTime.IsInCurrentMonth", "DateTime.IsInCurrentMonth(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current month."),
        new("DateTime.IsInCurrentQuarter", "DateTime.IsInCurrentQuarter(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current quarter."),
        new("DateTime.IsInCurrentWeek", "DateTime.IsInCurrentWeek(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current week."),
        new("DateTime.IsInCurrentYear", "DateTime.IsInCurrentYear(dateTime as nullable any) as nullable logical", "Returns whether datetime is in current year."),

        // Duration functions
        new("Duration.From", "Duration.From(value as any) as nullable duration", "Converts a value to a duration."),
        new("Duration.FromText", "Duration.FromText(text as nullable text) as nullable duration", "Converts text to duration."),
        new("Duration.ToText", "Duration.ToText(duration as nullable duration) as nullable text", "Converts duration to text."),
        new("Duration.ToRecord", "Duration.ToRecord(duration as duration) as record", "Returns a record from duration."),
        new("Duration.Days", "Duration.Days(duration as nullable duration) as nullable number", "Returns the days component."),
        new("Duration.Hours", "Duration.Hours(duration as nullable duration) as nullable number", "Returns the hours component."),
        new("Duration.Minutes", "Duration.Minutes(duration as nullable duration) as nullable number", "Returns the minutes component."),
        new("Duration.Seconds", "Duration.Seconds(duration as nullable duration) as nullable number", "Returns the seconds component."),
        new("Duration.TotalDays", "Duration.TotalDays(duration as nullable duration) as nullable number", "Returns the total days."),
        new("Duration.TotalHours", "Duration.TotalHours(duration as nullable duration) as nullable number", "Returns the total hours."),
        new("Duration.TotalMinutes", "Duration.TotalMinutes(duration as nullable duration) as nullable number", "Returns the total minutes."),
        new("Duration.TotalSeconds", "Duration.TotalSeconds(duration as nullable duration) as nullable number", "Returns the total seconds."),

        // Logical functions
        new("Logical.From", "Logical.From(value as any) as nullable logical", "Converts a value to logical."),
        new("Logical.FromText", "Logical.FromText(text as nullable text) as nullable logical", "Converts text to logical."),
        new("Logical.ToText", "Logical.ToText(logical as nullable logical) as nullable text", "Converts logical to text."),

        // Value functions
        new("Value.Is", "Value.Is(value as any, type as type) as logical", "Returns whether a value is of a type."),
        new("Value.As", "Value.As(value as any, type as nullable type) as any", "Casts a value to a type."),
        new("Value.NativeQuery", "Value.NativeQuery(target as any, query as text, optional parameters as any, optional options as nullable record) as any", "Executes a native query."),
        new("Value.ReplaceType", "Value.ReplaceType(value as any, type as type) as any", "Replaces the type of a value."),
        new("Value.Metadata", "Value.Metadata(value as any) as record", "Returns the metadata record for a value."),
        new("Value.RemoveMetadata", "Value.RemoveMetadata(value as any, optional metaFields as any) as any", "Removes metadata from a value."),
        new("Value.Type", "Value.Type(value as any) as type", "Returns the type of a value."),
        new("Value.Compare", "Value.Compare(x as any, y as any, optional comparisonCriteria as any) as number", "Compares two values."),
        new("Value.Equals", "Value.Equals(x as any, y as any, optional equationCriteria as any) as logical", "Returns whether two values are equal."),

        // Binary functions
        new("Binary.From", "Binary.From(value as any) as nullable binary", "Converts a value to binary."),
        new("Binary.FromList", "Binary.FromList(bytes as list) as binary", "Creates binary from a list of bytes."),
        new("Binary.FromText", "Binary.FromText(text as nullable text, optional encoding as nullable number) as nullable binary", "Converts text to binary."),
        new("Binary.ToList", "Binary.ToList(binary as binary) as list", "Converts binary to a list of bytes."),
        new("Binary.ToText", "Binary.ToText(binary as nullable binary, optional encoding as nullable number) as nullable text", "Converts binary to text."),
        new("Binary.Length", "Binary.Length(binary as nullable binary) as nullable number", "Returns the length of binary data."),
        new("Binary.Buffer", "Binary.Buffer(binary as nullable binary) as nullable binary", "Returns a buffered binary value."),

        // Type functions
        new("Type.Is", "Type.Is(type1 as type, type2 as type) as logical", "Returns whether type1 is compatible with type2."),
        new("Type.IsNullable", "Type.IsNullable(type as type) as logical", "Returns whether a type is nullable."),
        new("Type.NonNullable", "Type.NonNullable(type as type) as type", "Returns the non-nullable version of a type."),
        new("Type.TableRow", "Type.TableRow(type as type) as type", "Returns the row type of a table type."),
        new("Type.RecordFields", "Type.RecordFields(type as type) as record", "Returns the fields of a record type."),
        new("Type.ListItem", "Type.ListItem(type as type) as type", "Returns the item type of a list type."),
        new("Type.FunctionParameters", "Type.FunctionParameters(type as type) as record", "Returns the parameters of a function type."),
        new("Type.FunctionRequiredParameters", "Type.FunctionRequiredParameters(type as type) as number", "Returns the number of required parameters."),
        new("Type.FunctionReturn", "Type.FunctionReturn(type as type) as type", "Returns the return type of a function type."),
        new("Type.ForRecord", "Type.ForRecord(fields as record, optional open as nullable logical) as type", "Returns a record type for specified fields."),
        new("Type.ForTable", "Type.ForTable(type as type, optional keys as nullable list) as type", "Returns a table type."),
        new("Type.Union", "Type.Union(types as list) as type", "Returns the union of types."),
        new("Type.Intersection", "Type.Intersection(types as list) as type", "Returns the intersection of types."),

        // Error functions
        new("Error.Record", "Error.Record(reason as text, optional message as nullable text, optional detail as any) as record", "Creates an error record."),

        // Splitter functions
        new("Splitter.SplitByNothing", "Splitter.SplitByNothing() as function", "Returns a splitter that does no splitting."),
        new("Splitter.SplitTextByDelimiter", "Splitter.SplitTextByDelimiter(delimiter as text, optional quoteStyle as any) as function", "Splits text by a delimiter."),
        new("Splitter.SplitTextByAnyDelimiter", "Splitter.SplitTextByAnyDelimiter(delimiters as list, optional quoteStyle as any, optional startAtEnd as nullable logical) as function", "Splits text by any of the specified delimiters."),
        new("Splitter.SplitTextByEachDelimiter", "Splitter.SplitTextByEachDelimiter(delimiters as list, optional quoteStyle as any, optional startAtEnd as nullable logical) as function", "Splits text by each delimiter in sequence."),
        new("Splitter.SplitTextByLengths", "Splitter.SplitTextByLengths(lengths as list, optional startAtEnd as nullable logical) as function", "Splits text by specified lengths."),
        new("Splitter.SplitTextByPositions", "Splitter.SplitTextByPositions(positions as list, optional startAtEnd as nullable logical) as function", "Splits text at specified positions."),
        new("Splitter.SplitTextByRanges", "Splitter.SplitTextByRanges(ranges as list, optional startAtEnd as nullable logical) as function", "Splits text by specified ranges."),
        new("Splitter.SplitTextByWhitespace", "Splitter.SplitTextByWhitespace(optional quoteStyle as any) as function", "Splits text by whitespace."),
        new("Splitter.SplitTextByCharacterTransition", "Splitter.SplitTextByCharacterTransition(before as any, after as any) as function", "Splits text at character transitions."),
        new("Splitter.SplitTextByRepeatedLengths", "Splitter.SplitTextByRepeatedLengths(length as number, optional startAtEnd as nullable logical) as function", "Splits text into chunks of a specified length."),

        // Combiner functions
        new("Combiner.CombineTextByDelimiter", "Combiner.CombineTextByDelimiter(delimiter as text, optional quoteStyle as any) as function", "Combines text values with a delimiter."),
        new("Combiner.CombineTextByEachDelimiter", "Combiner.CombineTextByEachDelimiter(delimiters as list, optional quoteStyle as any) as function", "Combines text values with each delimiter."),
        new("Combiner.CombineTextByLengths", "Combiner.CombineTextByLengths(lengths as list) as function", "Combines text values by lengths."),
        new("Combiner.CombineTextByPositions", "Combiner.CombineTextByPositions(positions as list) as function", "Combines text values at positions."),
        new("Combiner.CombineTextByRanges", "Combiner.CombineTextByRanges(ranges as list) as function", "Combines text values by ranges."),

        // Replacer functions
        new("Replacer.ReplaceValue", "Replacer.ReplaceValue(value as any, old as any, new as any) as any", "Replaces a value."),
        new("Replacer.ReplaceText", "Replacer.ReplaceText(value as any, old as text, new as text) as any", "Replaces text in a value."),

        // Comparer functions
        new("Comparer.Equals", "Comparer.Equals(comparer as function, x as any, y as any) as logical", "Returns whether two values are equal using the comparer."),
        new("Comparer.FromCulture", "Comparer.FromCulture(culture as text, optional ignoreCase as nullable logical) as function", "Returns a comparer for the specified culture."),
        new("Comparer.Ordinal", "Comparer.Ordinal(x as any, y as any) as number", "Returns ordinal comparison."),
        new("Comparer.OrdinalIgnoreCase", "Comparer.OrdinalIgnoreCase(x as any, y as any) as number", "Returns case-insensitive ordinal comparison."),

        // Connector functions
        new("Web.Contents", "Web.Contents(url as text, optional options as nullable record) as binary", "Returns the contents of a URL."),
        new("Web.Page", "Web.Page(webPage as binary) as table", "Returns the contents of an HTML page as a table."),
        new("Web.BrowserContents", "Web.BrowserContents(url as text, optional options as nullable record) as text", "Returns the contents of a URL using a browser."),
        new("OData.Feed", "OData.Feed(serviceUri as text, optional headers as nullable record, optional options as any) as any", "Returns an OData feed."),
        new("Sql.Database", "Sql.Database(server as text, database as text, optional options as nullable record) as table", "Returns a SQL Server database."),
        new("Sql.Databases", "Sql.Databases(server as text, optional options as nullable record) as table", "Returns SQL Server databases."),
        new("Excel.Workbook", "Excel.Workbook(fileContents as binary, optional useHeaders as any, optional delayTypes as nullable logical) as table", "Returns an Excel workbook."),
        new("Excel.CurrentWorkbook", "Excel.CurrentWorkbook() as table", "Returns tables in the current Excel workbook."),
        new("Csv.Document", "Csv.Document(fileContents as any, optional columns as any, optional delimiter as any, optional extraValues as nullable number, optional encoding as nullable number) as table", "Returns a CSV document."),
        new("Json.Document", "Json.Document(jsonText as any, optional encoding as nullable number) as any", "Returns a JSON document."),
        new("Json.FromValue", "Json.FromValue(value as any, optional encoding as nullable number) as binary", "Converts a value to JSON."),
        new("Xml.Document", "Xml.Document(contents as any) as record", "Returns an XML document."),
        new("Xml.Tables", "Xml.Tables(contents as any) as table", "Returns tables from XML."),
        new("File.Contents", "File.Contents(path as text, optional options as nullable record) as binary", "Returns the contents of a file."),
        new("Folder.Contents", "Folder.Contents(path as text, optional options as nullable record) as table", "Returns the contents of a folder."),
        new("Folder.Files", "Folder.Files(path as text, optional options as nullable record) as table", "Returns the files in a folder."),
        new("SharePoint.Files", "SharePoint.Files(url as text, optional options as nullable record) as table", "Returns files from a SharePoint site."),
        new("SharePoint.Contents", "SharePoint.Contents(url as text, optional options as nullable record) as table", "Returns the contents of a SharePoint site."),
        new("SharePoint.Tables", "SharePoint.Tables(url as text, optional options as nullable record) as table", "Returns tables from a SharePoint site."),

        // Lines functions
        new("Lines.FromBinary", "Lines.FromBinary(binary as binary, optional quoteStyle as any, optional includeLineSeparators as nullable logical, optional encoding as nullable number) as list", "Returns lines from binary."),
        new("Lines.FromText", "Lines.FromText(text as text, optional quoteStyle as any, optional includeLineSeparators as nullable logical) as list", "Returns lines from text."),
        new("Lines.ToBinary", "Lines.ToBinary(lines as list, optional quoteStyle as any, optional lineSeparator as any, optional encoding as nullable number) as binary", "Converts lines to binary."),
        new("Lines.ToText", "Lines.ToText(lines as list, optional quoteStyle as any, optional lineSeparator as any) as text", "Converts lines to text."),

        // Function utilities
        new("Function.Invoke", "Function.Invoke(function as function, args as list) as any", "Invokes a function with a list of arguments."),
        new("Function.InvokeAfter", "Function.InvokeAfter(function as function, delay as duration) as any", "Invokes a function after a delay."),
        new("Function.IsDataSource", "Function.IsDataSource(value as any) as logical", "Returns whether a value is a data source."),
        new("Function.ScalarVector", "Function.ScalarVector(scalarFunctionType as type, vectorFunction as function) as function", "Creates a scalar vector function."),
        new("Function.From", "Function.From(type as type, function as function) as function", "Creates a typed function.")
    ];

    /// <summary>
    /// Gives constant-time name membership without fetching the entry. It must be declared after
    /// BuiltInFunctions, because static initializers run in textual order. Moved above, it would
    /// see a null list, and Select would throw ArgumentNullException, surfacing as
    /// TypeInitializationException. StringComparer.Ordinal makes matching exact and case-sensitive:
    /// Contains("List.Sum") is true, while Contains("list.sum") and Contains("List.Sum ") are
    /// false, so callers must trim tokens first. A HashSet silently keeps one copy of a repeated
    /// name, so this set alone would never reveal a duplicate entry. ByName, built next from the
    /// same list, is what rejects one.
    /// </summary>
    public static readonly HashSet<string> FunctionNameSet = new(
        BuiltInFunctions.Select(f => f.Name),
        StringComparer.Ordinal);

    /// <summary>
    /// Maps each function name to its full entry, so a caller can fetch the signature and summary
    /// in one step. For example, ByName["Text.Split"] returns the entry whose signature is
    /// "Text.Split(text as text, separator as text) as list". ToDictionary throws ArgumentException
    /// on a repeated key, which is what enforces unique names when the class loads. The indexer
    /// throws KeyNotFoundException for an unknown name such as "text.split", while TryGetValue
    /// returns false instead. It uses the same keys and the same ordinal comparer as
    /// FunctionNameSet, so the two agree on every name. Enumeration order is not tied to list
    /// order, so iterate BuiltInFunctions when grouping by category matters.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MFunction> ByName = BuiltInFunctions.ToDictionary(
        f => f.Name,
        f => f,
        StringComparer.Ordinal);
}
