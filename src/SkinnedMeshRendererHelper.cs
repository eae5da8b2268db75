/*
 * Lets the inspector view and set the sorting order of renderers under this object, also in edit
 * mode. Choosing a renderer in select copies it and its order into Edit, and editing Edit's order
 * writes that order back. FindAllMeshRenderer rebuilds list from child renderers, and SeqSorter
 * gives them all SeqOrder.
 */
using UnityEngine;

using System.Collections.Generic;

using System;

using Random = UnityEngine.Random;

using Sirenix.OdinInspector;

/// <summary>
///  辅助类 可动态调整 Renderer 的排序
/// </summary>
[ExecuteInEditMode]
public class SkinnedMeshRendererHelper : MonoBehaviour
{
	[OnValueChanged("ChangeRenderer")]
	public Renderer select;

	/// <summary>
	/// 需要修改的renderer
	/// </summary>
	[Serializable]
	public class OrderConfig
	{
		public Renderer mr;
		[OnValueChanged("ChangeOrder")]
		public int order;

		public void ChangeOrder()
		{
			// Skips a missing renderer or an unchanged order, so nothing is logged or written when
			// no change is needed.
			if(mr&&mr.sortingOrder!=order)
			{
				Debug.Log("Change order in:"+mr.name+" new:"+order+" ,old:"+mr.sortingOrder);
				mr.sortingOrder=order;
			}
		}
	}

	public OrderConfig Edit;

	/// <summary>
	/// 需要处理的列表
	/// </summary>
	public List<OrderConfig> list=new List<OrderConfig>();

	public void ChangeRenderer()
	{
		if (select==null)
		{
			return;
		}
		// A fresh config replaces the old Edit, so the previously selected renderer keeps its
		// order.
		Edit=new OrderConfig();
		Edit.mr=select;
        Edit.order=select.sortingOrder;
	}


	[Button]
	/// <summary>
	/// 在子物体中 找到 所有 Renderer,并添加到 list 中
	/// </summary>
	public void FindAllMeshRenderer()
	{
		// Clearing first drops entries for removed renderers but also discards any orders edited
		// in list.
		list.Clear();
		var meshs=gameObject.GetComponentsInChildren<Renderer>(true);
		foreach(var mr in meshs)
		{
			// Keeps at most one entry per renderer.
			if(list.Find(c=>c.mr==mr)==null)
			{
				list.Add(new OrderConfig{mr=mr,order=mr.sortingOrder});
			}
		}
	}

	public int SeqOrder=200;

	[Button]
	public void SeqSorter()
	{
		// Without the true argument, inactive children are skipped here, unlike in
		// FindAllMeshRenderer, and list is not updated.
		var meshs=gameObject.GetComponentsInChildren<Renderer>(true);
        foreach (var m in meshs)
        {
            m.sortingOrder=SeqOrder;
        }
	}
}
