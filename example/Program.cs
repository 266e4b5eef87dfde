// Démarre le plug-in comme BepInEx, puis lit une commande par ligne jusqu'à la fin de l'entrée.
// Après chaque commande : les sons qui jouent, la page du dessus si elle a changé, le texte à l'écran.
using System;
using UnityEngine;

var partie = new Partie(args.Length > 0 ? args[0] : "config");
string page = null, ecran = "";
for (string ligne; (ligne = Console.ReadLine()) != null; )
{
    if (ligne.Trim().Length == 0) continue;
    try { partie.Executer(ligne); }
    catch (Exception e) { Console.WriteLine("? " + (e.InnerException ?? e).Message); }
    foreach (string son in partie.SonsEnCours()) Console.WriteLine(son);
    string nouvelle = partie.Page();
    if (nouvelle != null && nouvelle != page) Console.WriteLine(nouvelle);
    page = nouvelle;
    if (Moteur.Ecran != ecran) Console.WriteLine("écran: " + (ecran = Moteur.Ecran));
}
