/*
 * Lists child objects that ListItem.Export hands to Lua under their names.
 */
using System.Collections.Generic;
using UnityEngine;

//导出item(将item内的组件导出，让lua直接可以调用)
public class ListviewItemExport : MonoBehaviour
{
	public List<GameObject> ExportItems;
}
