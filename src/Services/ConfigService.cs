/*
 * Stores single string settings as child elements under an <xml> root in one XML file. Each call
 * loads the whole file again; WriteOne creates the file or the element when it is missing and
 * saves the whole document.
 */
using System.IO;
using System.Xml;
using System.Windows;

namespace IxbeRia.Services;

/// <summary>
/// Lecture et écriture de valeurs isolées dans un fichier de configuration XML.
/// Échec d'écriture : on prévient l'utilisateur une fois au lieu de l'avaler en silence.
/// </summary>
public sealed class ConfigService
{
    readonly string _path;
    /// <summary>
    /// Set after the first failed write, so later failures on this instance stay silent.
    /// </summary>
    bool _errorShown;

    public ConfigService(string xmlConfigPath)
    {
        _path = xmlConfigPath;
    }

    public string ReadOne(string name, string fallback = "")
    {
        try
        {
            if (!File.Exists(_path)) return fallback;
            var doc = new XmlDocument();
            doc.Load(_path);
            // A missing file, a missing element or unreadable XML all return fallback, because
            // every exception is caught.
            return doc.SelectSingleNode("xml/" + name)?.InnerText ?? fallback;
        }
        catch { return fallback; }
    }

    public void WriteOne(string name, string value)
    {
        try
        {
            var doc = new XmlDocument();
            if (File.Exists(_path)) doc.Load(_path);
            else doc.LoadXml("<?xml version='1.0' encoding='utf-8'?><xml></xml>");

            // The root comes from the loaded file, or is appended when the document has none.
            var root = (XmlElement)(doc.SelectSingleNode("xml") ?? doc.AppendChild(doc.CreateElement("xml"))!);

            var node = doc.SelectSingleNode("xml/" + name);
            if (node is not null)
            {
                // A null value is stored as an empty element.
                node.InnerText = value ?? "";
            }
            else
            {
                var el = doc.CreateElement(name);
                el.InnerText = value ?? "";
                root.AppendChild(el);
            }

            doc.Save(_path);
        }
        catch
        {
            if (!_errorShown)
            {
                _errorShown = true;
                MessageBox.Show(
                    "Impossible d'enregistrer la configuration. Essayez de lancer le logiciel en tant qu'administrateur, ou réinstallez-le.",
                    "Configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
