/*
 * Fills a Word template through Aspose.Words. It writes text at bookmarks, sets or appends cell
 * text, puts images into empty cells, clones a reference table to the end of the body and deletes
 * a table by position. Callers pair a Document with a DocumentBuilder on it. GetBookmark also
 * moves the builder's cursor to the bookmark it finds, so the next insert lands there. The table
 * helpers only see tables that are direct children of the first section's first child, cast to
 * Body. Each public helper catches every exception, so a failure shows up only as null, an early
 * return or no change.
 */
using Aspose.Words;
using Aspose.Words.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTor
{
    public class AsposeWordsTool
    {
        /// <summary>
        /// 设置书签值
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="bookmark"></param>
        /// <param name="strVal"></param>
        public static void SetBookmarkVal(DocumentBuilder builder, Bookmark bookmark, string strVal)
        {
            try
            {
                // The link is inserted at the builder's current position, and this overload does
                // not move the builder, so the caller must move it first, as Test does with
                // MoveToBookmark.
                builder.InsertHyperlink(strVal, bookmark.Name, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 设置书签值
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="bookmark"></param>
        /// <param name="strVal"></param>
        public static void SetBookmarkVal(Document doc,DocumentBuilder builder, string bookmarName,  string strVal)
        {
            try
            {
                // GetBookmark finds the bookmark and also moves the builder onto it; a name with
                // no match returns null, so nothing is inserted.
                var bookmark = GetBookmark(doc, builder, bookmarName);
                if (bookmark == null)
                    return;

                // Lands at the position GetBookmark just set, shown as strVal and linked to the
                // bookmark by name.
                builder.InsertHyperlink(strVal, bookmarName, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 填充特定的Cell
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="str"></param>
        /// <param name="bAdd">是否添加文本（其他的删除）</param>
        public static void SetCellValue(Cell cell,string str,bool bAdd =false)
        {
            try
            {
                // Only the cell's first paragraph is touched; any later paragraphs keep their
                // text.
                var childNodes = cell.FirstParagraph.ChildNodes;
                // An empty first paragraph gets a single new Run holding str, whatever bAdd is.
                if(childNodes.Count == 0)
                {
                    Run run = new Run(cell.Document, str);
                    cell.FirstParagraph.ChildNodes.Add(run);
                    return;
                }
                if(bAdd)
                {
                    // Appending needs the last child to be a Run. Example: last run "A" and str
                    // "B" give "A\r\nB". If the last child is any other node, nothing changes.
                    Run run = childNodes[childNodes.Count-1] as Run;
                    if(run == null)
                    {
                        return;
                    }
                    run.Text += "\r\n" + str;
                    return;
                }
                bool bSet = false;
                // Loops over a snapshot array so that removing nodes does not disturb the
                // enumeration. Example: runs "x", "y", "z" become one run holding str. Non-Run
                // nodes stay in place, and a paragraph with no Run at all is left unchanged.
                childNodes.ToArray().ToList().ForEach(node => {
                    Run child = node as Run;
                    if(child == null)
                    {
                        return;
                    }
                    if(!bSet)
                    {
                        bSet = true;
                        child.Text = str;
                        return;
                    }

                    cell.FirstParagraph.ChildNodes.Remove(node);
                });
            }
            catch (Exception)
            {
            }           
        }

        /// <summary>
        /// 获取Cell
        /// </summary>
        /// <param name="table"></param>
        /// <param name="nRow"></param>
        /// <param name="nCol"></param>
        /// <returns></returns>
        public static Cell GetCell(Table table, int nRow, int nCol)
        {
            try
            {
                // An out-of-range row or column throws and yields null. Passing that null on to
                // SetCellValue or SetCellImage then fails inside their own catch, so nothing
                // happens.
                return table.Rows[nRow].Cells[nCol];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 复制一份表格样式的Table
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static Table CloneTable(Document doc, DocumentBuilder builder, int nRefTableIndex = 1)
        {
            try
            {
                // If the first child of the first section is not a Body, body is null, the next
                // line throws, and the method returns null.
                Body body = doc.FirstSection.ChildNodes.ToArray().ToList()[0] as Body;
                var listTable = body.ChildNodes.ToArray().ToList().FindAll(p => p is Table).ConvertAll(p => p as Table);
                if (listTable.Count == 0)
                {
                    // When the body holds no table, a WPF message box is shown before returning
                    // null.
                    System.Windows.MessageBox.Show("CloneTable：没有可复制的表格!");
                    return null;
                }
                // With the default nRefTableIndex of 1 the second table is used. An index at or
                // past the count falls back to the first table: one table and index 1 gives table
                // 0. A negative index throws and returns null.
                Table cloneTable = listTable[0];
                if (nRefTableIndex < listTable.Count)
                    cloneTable = listTable[nRefTableIndex];

                builder.MoveToDocumentEnd();
                builder.InsertBreak(BreakType.LineBreak);

                // Clone(true) is a deep copy, so the new table keeps the reference table's cell
                // text as well as its formatting; callers overwrite cells afterwards.
                Table cloneTable1 = (Table)cloneTable.Clone(true);
                body.ChildNodes.Add(cloneTable1);

                return cloneTable1;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 删除某个表格
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tableIndex"></param>
        /// <returns></returns>
        public static void DelTable(Document doc,  int tableIndex = 1)
        {
            try
            {
                Body body = doc.FirstSection.ChildNodes.ToArray().ToList()[0] as Body;
                var list = body.ChildNodes.ToArray().ToList().FindAll(p => p is Table).ToList();
                // The default tableIndex of 1 removes the second direct-child table; an index out
                // of range throws and nothing is removed.
                body.ChildNodes.Remove(list[tableIndex] as Table);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 填充图片，居中显示（此函数只适合图片大小格式比较统一的图片）
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="cell"></param>
        /// <param name="strImage"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public static void SetCellImage(DocumentBuilder builder, Cell cell, string strImage,double width =220.0,double height =220.0)
        {
            try
            {
                // An image is added only when the cell's first paragraph has no child nodes;
                // otherwise the cell is left as is. Width and height default to 220 each.
                if(cell.FirstParagraph.ChildNodes.Count == 0)
                {
                    var image = builder.InsertImage(strImage, width, height);
                    cell.FirstParagraph.ChildNodes.Add(image);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取某个书签
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="markName"></param>
        /// <returns></returns>
        public static Bookmark GetBookmark(Document doc, DocumentBuilder builder, string markName)
        {
            try
            {
                // Linear scan with case-sensitive ordinal Equals; the first bookmark whose name
                // matches wins.
                foreach (Bookmark mark in doc.Range.Bookmarks)
                {
                    if (mark.Name.Equals(markName))
                    {
                        builder.MoveToBookmark(mark.Name);
                        return mark;
                    }
                }
            }
            catch (Exception )
            {
            }
            return null;
        }

        /// <summary>
        /// 测试案例
        /// 1：先复制一个模板表格的，表格内容清空，只留下样式
        /// 2：表格填充内容（cell默认有默认的段落标签）
        /// 3：填充图片（先清除snap节点内容，然后再填充就可以了）
        /// 4：检测doc文件，发现在该cell会多一个{}占位的文本内容
        /// </summary>
        private void Test()
        {
            try
            {
                ComHelper helper = new ComHelper();
                var path = @"C:\Users\demouser\Desktop\净高检测报告楼层模板.docx";
                Document doc = helper.Open(path);
                DocumentBuilder builder = new DocumentBuilder(doc);
                Body body = doc.FirstSection.ChildNodes.ToArray().ToList()[0] as Body;
                //填充文本内容
                foreach (Bookmark mark in doc.Range.Bookmarks)
                {
                    // The cursor is moved before each call because this SetBookmarkVal overload
                    // writes wherever the builder currently is.
                    builder.MoveToBookmark(mark.Name);
                    if (mark.Name == "TitleName")
                        SetBookmarkVal(builder, mark, "TitleName标签 666");
                    else if (mark.Name == "ProjectName")
                        SetBookmarkVal(builder, mark, "ProjectName标签 666");
                    else if (mark.Name == "ReportTime")
                        SetBookmarkVal(builder, mark, "ReportTime标签2019/09/10");
                    else if (mark.Name == "TitleTime")
                        SetBookmarkVal(builder, mark, "TitleTime标签2019/09/10");
                }

                //填充表格内容
                int i = 0;
                // i++ < 2 runs the body twice: it checks 0 then 1, and stops when it reaches 2.
                while (i++ < 2)
                {
                    // Each pass clones the last table to the end and then fills the table it
                    // cloned from. After two passes the original and the first copy are filled,
                    // and the last copy still holds the first copy's unfilled content.
                    Table table = body.ChildNodes.ToArray().ToList().Last(p => p is Table) as Table;
                    builder.MoveToDocumentEnd();
                    builder.InsertBreak(BreakType.LineBreak);
                    Table cloneTable1 = (Table)table.Clone(true);
                    body.ChildNodes.Add(cloneTable1);

                    SetCellValue(GetCell(table, 0, 0), "测试标题内容修改   测试1");
                    SetCellValue(GetCell(table, 2, 0), "区域");
                    SetCellValue(GetCell(table, 2, 1), "构件");
                    SetCellValue(GetCell(table, 2, 2), "活动");
                    SetCellValue(GetCell(table, 2, 3), "净高要求");
                    SetCellValue(GetCell(table, 2, 4), "构建净高");
                    SetCellValue(GetCell(table, 2, 5), "轴网位置");

                    //填充图片
                    SetCellImage(builder, GetCell(table, 4, 0), "测试 轴网位置");
                    // Cell (4,1) only gets an image if its first paragraph is empty, like cell
                    // (4,0).
                    SetCellImage(builder, GetCell(table, 4, 1), "测试 轴网位置");

                    // bAdd is true, so the note is appended after a "\r\n" to the cell's last run
                    // instead of replacing its text.
                    SetCellValue(GetCell(table, 6, 0), "备注信息",true);
                }

                // Saves back to the path it was opened from, so the template file itself is
                // overwritten.
                doc.Save(path);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

    }

    
}
