/*
 * Builds an in-memory tree of question types from the rows returned by QuestionType().FindAll()
 * and answers lookups by ID over it. The QuestionTree constructor calls load. Load wraps each row
 * in a QuestionItem and attaches it either to a placeholder root or under the item whose ID equals
 * the row's ParentID. That parent is found by a recursive depth-first search from the root. The
 * same search serves findById and findParentById, so every lookup walks the tree from the top.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using COSystemLib.Base;
using COSystemLib;
using System.Web;

namespace ExamManagerLib
{
    /// <summary>
    /// 题型（存储对象）
    /// </summary>
    public class QuestionItem
    {

        /**
         * ID
         */
        private int id;

        private string code;

        /**
         * 名称
         */
        private string name;

        /**
         * 父ID
         */
        private int fatherID;
        /// <summary>
        /// 等级
        /// </summary>
        private int layer;
        /// <summary>
        /// 排序ID
        /// </summary>
        private string orderID;
        /// <summary>
        /// 备注
        /// </summary>
        private string remark;
        /// <summary>
        /// 祖先节点
        /// </summary>
        private string ancestorID;

        /**
         * 子节点
         */
        private ArrayList childs = new ArrayList();

        public QuestionItem()
        {

        }

        /// <summary>
        /// Reads columns by name; code and remark are left unset by this constructor.
        /// </summary>
        public QuestionItem(DataRow dr)
        {
            id = PublicFuction.CNullToInt(dr["ID"]);
            name = PublicFuction.CNullToStr(dr["QuestionTypeName"]);
            fatherID = PublicFuction.CNullToInt(dr["ParentID"]);
            layer = PublicFuction.CNullToInt(dr["Layer"]);
            orderID = PublicFuction.CNullToStr(dr["OrderID"]);
            ancestorID = PublicFuction.CNullToStr(dr["AncestorID"]);
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int ParentID
        {
            get { return fatherID; }
            set { fatherID = value; }
        }

        public int Layer
        {
            get { return layer; }
            set { layer = value; }

        }

        public string OrderID
        {

            get { return orderID; }
            set { orderID = value; }
        }
        public string AncestorID
        {
            get { return ancestorID; }
            set { ancestorID = value; }
        }

        /**
        * 是否拥有子节点
        */
        public bool hasChild
        {
            // Goes through Childs, so each check builds a fresh copy of the child list.
            get { return (Childs.Length > 0); }
        }

        /**
         * 获取子节点
         */
        public QuestionItem[] Childs
        {
            get
            {
                // Returns a new array on every call, so changing the array does not change this
                // node's list, though the items in it are shared.
                QuestionItem[] tmp = new QuestionItem[childs.Count];
                childs.CopyTo(tmp);
                return tmp;
            }
        }
        /**
         * 添加新的子节点
         */
        public void addChild(QuestionItem item)
        {
            childs.Add(item);
        }

        /**
         * 根据ID获取子节点
         */
        public QuestionItem getChildById(int id)
        {
            // Searches depth-first in child order and returns the first match, or null when no
            // descendant has the ID; this node itself is never compared, only its descendants.
            QuestionItem retn = null;
            for (int i = 0; i < childs.Count; i++)
            {
                // Childs is read up to three times per pass, each read copying the list.
                if (Childs[i].ID.Equals(id))
                    retn = Childs[i];
                else if (Childs[i].hasChild)
                {
                    retn = Childs[i].getChildById(id);
                }
                if (retn != null)
                    break;
            }
            return retn;
        }

    }

    /// <summary>
    /// 题型树
    /// </summary>
    public class QuestionTree
    {

        /// <summary>
        /// Placeholder with no row behind it; its ID stays 0 and getChildById never returns it.
        /// </summary>
        private QuestionItem root = new QuestionItem();

        public QuestionTree()
        {
            // Calling load again later does not clear root, so every row would be attached a
            // second time.
            load();
        }

        /// <summary>
        /// 返回根节点
        /// </summary>
        public QuestionItem Root
        {
            get { return root; }
        }
        /// <summary>
        /// 加载树
        /// </summary>
        public void load()
        {
            DataTable dt = new QuestionType().FindAll();
            int count = dt.Rows.Count;
            QuestionItem temp = null;
            for (int i = 0; i < count; i++)
            {
                DataRow dr = dt.Rows[i];
                temp = new QuestionItem(dr);

                // Layer 1 rows go straight under root whatever their ParentID holds.
                if (temp.Layer == 1)
                {
                    root.addChild(temp);
                }
                else
                {
                    // Rows are handled in table order, so a parent must already be in the tree; if
                    // it is not, parent is null and addChild throws NullReferenceException.
                    QuestionItem parent = root.getChildById(PublicFuction.CNullToInt(dr["ParentID"]));
                    parent.addChild(temp);
                }
            }
        }
        /// <summary>
        /// 根据ID获取题型
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public QuestionItem findById(int ID)
        {
            return root.getChildById(ID);
        }

        /// <summary>
        /// 根据子节点ID获取父节点
        /// </summary>
        /// <param name="ID">子节点ID</param>
        /// <returns></returns>
        public QuestionItem findParentById(int ID)
        {

            // For example, an item with ID 5 and ParentID 2 yields item 2; a layer 1 item whose
            // ParentID matches no node yields null.
            QuestionItem qi = root.getChildById(ID);
            if (qi != null)
                return root.getChildById(qi.ParentID);
            return null;
        }
    }
}
