using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PrideDor.WordAddIn.Tests.Harness;

/// <summary>
/// Answers the add-in's dialogs as a user would: while a ribbon callback runs its modal loop, a
/// timer on the same thread looks at the open forms and hands each new one to the first queued
/// answer that accepts it. Message boxes are recorded; one with no queued answer is closed with
/// its first button.
/// </summary>
internal sealed class DialogAnswerer : IDisposable
{
    private readonly Timer timer = new Timer { Interval = 40 };
    private readonly List<Func<Form, bool>> answers = new List<Func<Form, bool>>();
    private readonly HashSet<Form> seen = new HashSet<Form>();

    public DialogAnswerer()
    {
        timer.Tick += (sender, e) => Poll();
        timer.Start();
    }

    /// <summary>Texts of every message box shown, in order.</summary>
    public List<string> Messages { get; } = new List<string>();

    /// <summary>Queues an answer for the next form of type T.</summary>
    public void Answer<T>(Action<T> answer) where T : Form
    {
        answers.Add(form =>
        {
            if (!(form is T typed)) { return false; }
            answer(typed);
            return true;
        });
    }

    /// <summary>Queues an answer for the next message box.</summary>
    public void AnswerMessage(DialogResult result)
    {
        answers.Add(form =>
        {
            if (!IsMessageBox(form)) { return false; }
            Messages.Add(MessageText(form));
            Close(form, result);
            return true;
        });
    }

    /// <summary>
    /// Queues an answer for the next common dialog. Under Mono an OpenFileDialog, SaveFileDialog
    /// or FolderBrowserDialog shows as a form of the internal type CommonDialog+DialogForm whose
    /// private field "owner" is the dialog the add-in created; the answer types into that dialog's
    /// own name box or sets its folder and presses its own button, so Mono's code checks the names,
    /// fills the result and closes the form as it does for a user. An open dialog is first taken to
    /// the first file's folder (Mono starts in the folder it last used, shared and maybe deleted,
    /// and refuses Open while that folder is missing); several files are typed as "a" "b". A save
    /// dialog takes the path, or keeps the proposed name when it is null. A folder dialog takes the
    /// folder. A message box raised inside an answer can't be answered (the timer does not tick
    /// again during its own tick), so an answer must leave no cause for one.
    /// </summary>
    public void AnswerCommonDialog(params string[] paths)
    {
        answers.Add(form =>
        {
            if (form.GetType().FullName != "System.Windows.Forms.CommonDialog+DialogForm") { return false; }
            object dialog = Field(form.GetType(), form, "owner");
            if (dialog is FolderBrowserDialog folderDialog)
            {
                folderDialog.SelectedPath = paths[0];
                ((Button)Field(typeof(FolderBrowserDialog), dialog, "okButton")).PerformClick();
                return true;
            }
            var name = (ComboBox)Field(typeof(FileDialog), dialog, "fileNameComboBox");
            var button = (Button)Field(typeof(FileDialog), dialog, "openSaveButton");
            void Enter(string text)
            {
                // Mono draws image thumbnails on a thread of its own that fails if the dialog
                // moves on under it, so the dialog is left to draw them first.
                for (var until = DateTime.Now.AddMilliseconds(500); DateTime.Now < until; System.Threading.Thread.Sleep(20)) { Application.DoEvents(); }
                if (text != null) { name.Text = text; }
                button.PerformClick();
            }
            if (dialog is OpenFileDialog)
            {
                Enter(System.IO.Path.GetDirectoryName(paths[0]));
                Enter(paths.Length == 1 ? paths[0] : string.Join(" ", paths.Select(path => "\"" + path + "\"")));
            }
            else
            {
                Enter(paths != null && paths.Length > 0 ? paths[0] : null);
            }
            return true;
        });
    }

    /// <summary>The first control of type T inside <paramref name="parent"/>, at any depth, that matches.</summary>
    public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            if (control is T typed && (match == null || match(typed))) { return typed; }
            var inner = Find(control, match);
            if (inner != null) { return inner; }
        }
        return null;
    }

    /// <summary>The first control of type T inside <paramref name="parent"/> showing <paramref name="text"/>.</summary>
    public static T Find<T>(Control parent, string text) where T : Control
    {
        return Find<T>(parent, control => control.Text == text);
    }

    private static object Field(Type type, object owner, string name)
    {
        return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    public static void Close(Form form, DialogResult result)
    {
        form.DialogResult = result;
        form.Close();
    }

    public int Pending { get { return answers.Count; } }

    private void Poll()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible || seen.Contains(form)) { continue; }
            int index = answers.FindIndex(answer => answer(form));
            if (index >= 0)
            {
                seen.Add(form);
                answers.RemoveAt(index);
            }
            else if (IsMessageBox(form))
            {
                seen.Add(form);
                Messages.Add(MessageText(form));
                form.Close();
            }
        }
    }

    private static bool IsMessageBox(Form form)
    {
        return form.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm";
    }

    private static string MessageText(Form form)
    {
        var field = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        return field == null ? form.Text : (string)field.GetValue(form);
    }

    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
    }
}
