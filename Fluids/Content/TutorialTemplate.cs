/*
 * Holds a tutorial's image name and its text, with real line breaks, as built by LoadTutorial.
 */
using System;

namespace Fluids.Content
{
    public class TutorialTemplate
    {
        public readonly String ID;
        public readonly String ImageName;
        public readonly String Text;

        public TutorialTemplate(String id, String imageName, String text)
        {
            ID = id;
            ImageName = imageName;
            Text = text;
        }
    }
}
