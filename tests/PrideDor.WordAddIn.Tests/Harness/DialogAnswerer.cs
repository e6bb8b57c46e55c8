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
