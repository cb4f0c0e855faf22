// Stand-in for the Unity engine's UI, which can't be had here: each change prints one line.
namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        private Color colorValue = Color.white;

        public Color color
        {
            get { return colorValue; }
            set { Show("color", ref colorValue, value); }
        }
    }

    public class Text : Graphic
    {
        private string textValue = "";

        public string text
        {
            get { return textValue; }
            set { Show("text", ref textValue, value); }
        }
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
    }

    public class Slider : Component
    {
        private float sliderValue;

        public float value
        {
            get { return sliderValue; }
            // Unlike Unity, setting value here neither clamps it to the slider's range nor fires
            // onValueChanged.
            set { SetValueWithoutNotify(value); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Show("value", ref sliderValue, input);
        }
    }
}
