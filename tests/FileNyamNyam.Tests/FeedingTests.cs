/*
 * Exercises FileMeals on real files in a fresh folder: moving into a friend's folder under a
 * numbered name when the name is taken, undoing, refusing an undo over a new file, validating
 * sources, and recovering a meal in a new instance.
 */
using System.IO;
using Xunit;

namespace FileNyamNyam.Tests;

public class FeedingTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    readonly string root = TestData.NewFolder();

    /// <summary>
    /// Missing folders on the way are created; the full path of the written file is returned.
    /// </summary>
    string Write(string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void FeedingKeepsTheFileAlreadyThereAndUndoBringsTheNewcomerBack()
    {
        var source = Write("hello.txt", "original");
        var friend = Path.GetDirectoryName(Write("friend/hello.txt", "existing"))!;
        var meals = new FileMeals(root);
        meals.BeginMeal();
        // hello.txt is already in the friend's folder, so the newcomer becomes hello (2).txt and
        // the existing file keeps its text.
        meals.Move(source, friend);
        Assert.False(File.Exists(source));
        Assert.Equal("existing", File.ReadAllText(Path.Combine(friend, "hello.txt")));
        Assert.Equal("original", File.ReadAllText(Path.Combine(friend, "hello (2).txt")));
        // Undo moves only the renamed file back, leaving the friend's own file.
        meals.Undo();
        Assert.Equal("original", File.ReadAllText(source));
        Assert.False(File.Exists(Path.Combine(friend, "hello (2).txt")));
    }

    [Fact]
    public void UndoRefusesToOverwriteAFileThatAppearedAtTheOldPath()
    {
        var source = Write("a.txt", "eaten");
        var friend = Directory.CreateDirectory(Path.Combine(root, "friend")).FullName;
        var meals = new FileMeals(root);
        meals.Move(source, friend);
        // A new file now sits at the old path, so Undo must throw, and both files keep their
        // contents.
        File.WriteAllText(source, "new");
        Assert.Throws<IOException>(meals.Undo);
        Assert.Equal("new", File.ReadAllText(source));
        Assert.Equal("eaten", File.ReadAllText(Path.Combine(friend, "a.txt")));
    }

    [Fact]
    public void ValidateRefusesTheFolderItsAncestorItsOwnItemsAndVanishedFiles()
    {
        var inside = Write("friend/inside.txt", "x");
        var friend = Path.GetDirectoryName(inside)!;
        // The friend's folder and any folder containing it share one message; an item already
        // inside, and a missing file, each get another; a plain file elsewhere gives null.
        Assert.Equal("자기 자신이나 상위 폴더는 먹을 수 없어요.", FileMeals.Validate(friend, friend));
        Assert.Equal("자기 자신이나 상위 폴더는 먹을 수 없어요.", FileMeals.Validate(root, friend));
        Assert.Equal("이미 이 친구의 폴더에 있어요.", FileMeals.Validate(inside, friend));
        Assert.Equal("파일이 이동되었거나 사라졌어요.", FileMeals.Validate(Path.Combine(root, "gone.txt"), friend));
        Assert.Null(FileMeals.Validate(Write("food.txt", "x"), friend));
        // Move itself also refuses an item already in the friend's folder.
        Assert.Throws<IOException>(() => new FileMeals(root).Move(inside, friend));
    }

    [Fact]
    public void AMealJournaledBeforeARestartIsRecoveredAndUndone()
    {
        var source = Write("b.txt", "x");
        var friend = Directory.CreateDirectory(Path.Combine(root, "friend")).FullName;
        var before = new FileMeals(root);
        before.BeginMeal();
        before.Move(source, friend);
        // A second instance over the same root acts as a restart; Recover picks up the first
        // instance's meal so Undo can bring b.txt back.
        var after = new FileMeals(root);
        after.Recover();
        after.Undo();
        Assert.Equal("x", File.ReadAllText(source));
        // After that undo, a further recovery finds no meal left.
        var again = new FileMeals(root);
        again.Recover();
        Assert.Empty(again.LastMeal);
    }
}
