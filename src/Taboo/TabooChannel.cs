namespace LethalZero.Taboo
{
    /// <summary>How the host spoke the taboo: who can have heard it depends on it.</summary>
    internal enum TabooChannel
    {
        /// <summary>The text chat, heard by those near the host or on a walkie-talkie with them.</summary>
        Chat,
        /// <summary>The ship's signal translator, which every living player reads.</summary>
        SignalTranslator,
    }
}
