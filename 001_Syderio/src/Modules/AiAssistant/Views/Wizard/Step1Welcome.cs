/*
 * First page of the setup wizard: a static welcome that puts the company name into the heading
 * when one is given and always sets the same introduction text.
 */
using System.Windows;
using System.Windows.Controls;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Views.Wizard
{
    public partial class Step1Welcome : UserControl
    {
        public Step1Welcome(string companyName)
        {
            InitializeComponent();
            // With a null or blank name, the heading keeps whatever text it had after
            // InitializeComponent.
            if (!string.IsNullOrWhiteSpace(companyName))
                TxtTitle.Text = "Let's set up " + companyName + "'s project filing template";
            TxtIntro.Text =
                "Every consulting firm files projects slightly differently. Syderio's modules "
                + "(Diary, Invoice, Email Archive, etc.) need to know where to put things — so "
                + "we'll capture your company's filing structure once, here, and re-use it for "
                + "every new project.";
        }
    }
}
