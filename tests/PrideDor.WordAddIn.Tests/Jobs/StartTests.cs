using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Office.Core;
using PrideDor.WordAddIn.Ribbon;
using PrideDor.WordAddIn.Tests.Harness;
using Xunit;

namespace PrideDor.WordAddIn.Tests.Jobs;

/// <summary>
/// Checks the ribbon XML against the public callbacks and the two plain message commands.
/// </summary>
public class StartTests
{
    [Fact]
    public void RibbonXmlNamesPublicCallbacksAndEveryCallbackHasAButton()
    {
        using var session = new AddInSession();
        var root = XDocument.Parse(session.Ribbon.GetCustomUI("Microsoft.Word.Document")).Root;
        var type = typeof(PrideDorRibbon);

        // Office binds these callbacks by name and parameter list, so a wrong signature is caught
        // here.
        var onLoad = type.GetMethod((string)root.Attribute("onLoad"));
        Assert.Equal(new[] { typeof(IRibbonUI) }, onLoad.GetParameters().Select(p => p.ParameterType));
        var loadImage = type.GetMethod((string)root.Attribute("loadImage"));
        Assert.Equal(new[] { typeof(string) }, loadImage.GetParameters().Select(p => p.ParameterType));

        var actions = root.Descendants(root.Name.Namespace + "button").Select(b => (string)b.Attribute("onAction")).ToList();
        foreach (var action in actions)
        {
            var method = type.GetMethod(action, BindingFlags.Public | BindingFlags.Instance);
            Assert.True(method != null, action);
            Assert.Equal(new[] { typeof(IRibbonControl) }, method.GetParameters().Select(p => p.ParameterType));
        }

        // The reverse check: every declared public On* method except OnLoad must be named by some
        // button, so no callback goes without one.
        var callbacks = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(m => m.Name.StartsWith("On") && m.Name != "OnLoad").Select(m => m.Name);
        Assert.Empty(callbacks.Except(actions));

        // Every image id the XML names is embedded: the add-in logs and returns null for a missing one.
        foreach (var image in root.Descendants().Select(e => (string)e.Attribute("image")).Where(i => i != null).Distinct())
        {
            // The first three characters of the id are dropped and '_' becomes '-': "ab_x_y" looks
            // for "WordSmallBox.RibbonIcons.x-y.png".
            string resource = "WordSmallBox.RibbonIcons." + image.Substring(3).Replace('_', '-') + ".png";
            Assert.NotNull(type.Assembly.GetManifestResourceStream(resource));
        }
    }

    [Fact]
    public void HelpAndAboutShowTheirTexts()
    {
        using var session = new AddInSession();
        session.NewDocument("正文");
        session.Click("OnHelp");
        session.Click("OnAbout");

        Assert.Equal(2, session.Dialogs.Messages.Count);
        Assert.Contains("超级剪贴板", session.Dialogs.Messages[0]);
        // Only the first line is compared: the name and a three-part version such as "1.2.3".
        Assert.Equal("Word小黑盒 " + typeof(PrideDorRibbon).Assembly.GetName().Version.ToString(3), session.Dialogs.Messages[1].Split('\r')[0]);
    }

    [Fact]
    public void AClickWhileAnotherCommandHoldsTheGateAsksToWait()
    {
        using var session = new AddInSession();
        var document = session.NewDocument("第一段", "", "第二段");
        // Another command holds the gate while the click runs; the click must only ask the user to
        // wait, and the blank paragraph must survive.
        Assert.True(AddInContext.Operations.TryEnter("文档体检", out var lease));
        using (lease)
        {
            session.Click("OnBlankLines");
        }

        Assert.Equal(new[] { "Word小黑盒正在执行“文档体检”，请稍候。" }, session.Dialogs.Messages);
        Assert.Equal(new[] { "第一段", "", "第二段" }, AddInSession.Paragraphs(document));
    }
}
