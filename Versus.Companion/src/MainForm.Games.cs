using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Versus.Companion
{
    internal sealed partial class MainForm
    {
        private GameCatalogueFeed gameCatalogue;
        private string gameCatalogueCacheStatus = "";
        private string shownGameCatalogueStatus;
        private GameCatalogueGrid gameCatalogueCards;
        private UiSelect gameCatalogueCategory;
        private UiSelect gameCatalogueEdition;
        private UiInput gameCatalogueSearch;
        private Label gameCatalogueSource;
        private PictureBox gameCatalogueLogo;
        private bool renderingGameCatalogue;
        private bool changingGameExpansion;
        private UiMetric catalogueGamesMetric;
        private UiMetric catalogueAvailableMetric;
        private UiMetric catalogueFeaturesMetric;

        private void BuildGamesPage(UiStack page)
        {
            catalogueGamesMetric = new UiMetric("GAMES", UiIcon.Grid);
            catalogueAvailableMetric = new UiMetric("AVAILABLE", UiIcon.Play);
            catalogueFeaturesMetric = new UiMetric("FEATURES", UiIcon.Check);
            page.Controls.Add(new UiColumns(172, catalogueGamesMetric, catalogueAvailableMetric, catalogueFeaturesMetric));

            var card = new UiCard("Game catalogue");
            gameCatalogueSearch = new UiInput(new TextBox { AccessibleName = "Search games" });
            // RenderGameCatalogue reads the search from the field's own Text, so the editor's text
            // is mirrored there before each render.
            gameCatalogueSearch.Editor.TextChanged += delegate
            {
                gameCatalogueSearch.Text = gameCatalogueSearch.Editor.Text;
                RenderGameCatalogue();
            };
            Field(card, "Search", gameCatalogueSearch);
            gameCatalogueCategory = new UiSelect { AccessibleName = "Category" };
            gameCatalogueCategory.SelectedIndexChanged += delegate { RenderGameCatalogue(); };
            Field(card, "Category", gameCatalogueCategory);
            gameCatalogueEdition = new UiSelect { AccessibleName = "Edition" };
            // The order is the one RenderGameCatalogue reads: 0 all, 1 community, 2 premium.
            gameCatalogueEdition.Items.AddRange(new object[] { "All editions", "Community", "Premium" });
            gameCatalogueEdition.SelectedIndex = 0;
            gameCatalogueEdition.SelectedIndexChanged += delegate { RenderGameCatalogue(); };
            Field(card, "Edition", gameCatalogueEdition);
            gameCatalogueSource = FieldLabel("");
            card.Controls.Add(gameCatalogueSource);
            gameCatalogueLogo = new PictureBox
            {
                Width = Ui.S(42),
                Height = Ui.S(42),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Ui.Surface,
                AccessibleName = "Catalogue logo"
            };
            card.Controls.Add(new UiRow(
                gameCatalogueLogo,
                Decorate(this.SimpleButton("Refresh catalogue", delegate { StartGameCatalogueRefresh(); }, 190), UiIcon.Refresh, true)));
            page.Controls.Add(card);

            gameCatalogueCards = new GameCatalogueGrid(300);
            // LoadGameCatalogue sets gameCatalogueCacheStatus and then renders, which lays out the
            // cards; the source line follows the status here. Only a new status is written, so a
            // later layout, such as a card expanding, keeps a line the backend refresh wrote.
            gameCatalogueCards.Layout += delegate
            {
                if (shownGameCatalogueStatus == gameCatalogueCacheStatus)
                    return;
                shownGameCatalogueStatus = gameCatalogueCacheStatus;
                gameCatalogueSource.Text = gameCatalogueCacheStatus;
                tooltips.SetToolTip(gameCatalogueSource, gameCatalogueSource.Text);
            };
            page.Controls.Add(gameCatalogueCards);

            // The copy shipped with the program is shown until StartGameCatalogueCheck brings the
            // live or cached one.
            try
            {
                gameCatalogue = GameCatalogueClient.Parse(File.ReadAllBytes(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "catalogue", GameCatalogueClient.CatalogueFile)));
                gameCatalogueCacheStatus = "Embedded catalogue · checking for the live copy";
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                gameCatalogueCacheStatus = "Embedded catalogue unavailable · " + ex.Message;
            }
            RefreshGameCatalogueIcon();
            RenderGameCatalogueFilters();
            RenderGameCatalogue();
        }

        /// <summary>
        /// Shows the logo LoadGameCatalogue keeps beside the cached catalogue. The logo is blank
        /// until a live load has kept one, or when the kept file is not accepted artwork.
        /// </summary>
        private void RefreshGameCatalogueIcon()
        {
            var art = CatalogueVectorArt.TryLoad(Path.Combine(gameCatalogueClient.CachePath, "Catalogue", GameCatalogueClient.LogoFile));
            var previous = gameCatalogueLogo.Image;
            Bitmap image = null;
            if (art != null)
            {
                image = new Bitmap(gameCatalogueLogo.Width, gameCatalogueLogo.Height);
                using (var graphics = Graphics.FromImage(image))
                    art.Draw(graphics, new Rectangle(0, 0, image.Width, image.Height));
            }
            gameCatalogueLogo.Image = image;
            if (previous != null)
                previous.Dispose();
        }
    }
}
